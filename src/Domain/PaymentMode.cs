namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain
{
    /// <summary>
    /// Represents the way Hosted Checkout shows its payment page
    /// </summary>
    public enum PaymentMode
    {
        /// <summary>
        /// In a lightbox over the store page
        /// </summary>
        Lightbox = 1,

        /// <summary>
        /// On the gateway's payment page
        /// </summary>
        Redirect = 2
    }
}
