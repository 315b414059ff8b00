/*
 * Holds the gateway configuration that the payment processor loads per store, decrypting
 * credentials before each capture, refund or void request.
 */
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// Represents plugin settings
    /// </summary>
    public class MasterCardHostedCheckoutSettings : ISettings
    {


        /// <summary>
        /// API endpoint URL
        /// </summary>
        public string ApiEndpoint { get; set; }
        public string MerchantId { get; set; }
        public string Password { get; set; }
        public string MerchantName { get; set; }
        public TransactMode TransactMode { get; set; }
        public PaymentMode PaymentMode { get; set; }
        public bool UseSandbox { get; set; }

        /// <summary>
        /// BeforePayment makes the processor a redirection method that redirects after order
        /// placement; AfterPayment skips that redirect.
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }
        public bool SkipPaymentInfo { get; set; }
        /// <summary>
        /// When true, amounts are converted into the order's customer currency rather than the
        /// primary store currency.
        /// </summary>
        public bool SupportMultiCurrency { get; set; }
        /// <summary>
        /// Tells the fee calculation whether AdditionalFee is a percentage.
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }
        public decimal AdditionalFee { get; set; }
        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }    
        /// <summary>
        /// MemberwiseClone gives a shallow copy.
        /// </summary>
        public MasterCardHostedCheckoutSettings Clone()
        {
            return (MasterCardHostedCheckoutSettings)MemberwiseClone();
        }
    }
}
