using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// Represents a "system warning created" event consumer
    /// Add additional system warnings for MasterCard Payment plugin
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        /// <summary>
        /// Handle system warning created event
        /// </summary>
        /// <param name="eventMessage">Event</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            #region TestData

            var testData = new TestDataPlugin();
            var licenceMessage = await testData.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(licenceMessage))
                return;

            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName}: {licenceMessage}",
                DontEncode = true
            });

            #endregion
        }
    }
}
