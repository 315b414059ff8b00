using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Security;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extentions
{
    public static class EncryptExtentions
    {
        /// <summary>
        /// Decrypt plugin settings
        /// </summary>
        public static async Task<MasterCardHostedCheckoutSettings> DecryptCredentialsAsync(this MasterCardHostedCheckoutSettings pluginSettings)
        {
            var decryptedSettins = pluginSettings.Clone();

            //get encryption service
            var encryptionService = EngineContext.Current.Resolve<IEncryptionService>();

            try
            {
                decryptedSettins.Password = encryptionService.DecryptText(pluginSettings.Password ?? "", "");
            }
            catch (System.Exception ex)
            {
                await EngineContext.Current.Resolve<ILogger>().ErrorAsync("Error DecryptCredentialsAsync", ex);
            }

            return decryptedSettins;

        }
    }
}
