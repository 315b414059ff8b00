/*
 * Produces a settings object whose Password holds the decrypted form of the stored password, with
 * the rest as Clone returns it.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Security;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions
{
    public static class EncryptExtensions
    {
        /// <summary>
        /// Decrypt plugin settings
        /// </summary>
        public static async Task<MasterCardHostedCheckoutSettings> DecryptCredentialsAsync(this MasterCardHostedCheckoutSettings pluginSettings)
        {
            // The decrypted text is set on the object from Clone and not on the passed settings,
            // and that object is what the method returns.
            var decryptedSettings = pluginSettings.Clone();

            //get encryption service
            var encryptionService = EngineContext.Current.Resolve<IEncryptionService>();

            // If decryption throws, the error is logged and the returned settings keep the
            // password Clone gave, so callers get no exception.
            try
            {
                decryptedSettings.Password = encryptionService.DecryptText(pluginSettings.Password ?? "", "");
            }
            catch (System.Exception ex)
            {
                await EngineContext.Current.Resolve<ILogger>().ErrorAsync("Error DecryptCredentialsAsync", ex);
            }

            return decryptedSettings;

        }
    }
}
