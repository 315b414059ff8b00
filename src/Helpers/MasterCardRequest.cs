/*
 * Holds what one call to the card gateway needs: the endpoint, merchant credentials, sandbox
 * choice and the parameters to send.
 */
using System.Collections.Specialized;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers
{
    public class MasterCardRequest
    {
        /// <summary>
        /// The parameter collection starts empty, so callers can add values without a null check.
        /// </summary>
        public MasterCardRequest()
        {
            RequestValueCollection = new NameValueCollection();
        }

        public string ApiEndpoint { get; set; }

        public string MerchantId { get; set; }

        public string Password { get; set; }

        public bool UseSandbox { get; set; }
      
        public NameValueCollection RequestValueCollection { get; set; }
    }
}
