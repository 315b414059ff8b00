namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain
{
    /// <summary>
    /// Represents when the order is created
    /// </summary>
    public enum CreateOrderMode
    {
        /// <summary>
        /// The order is placed first, then paid
        /// </summary>
        BeforePayment = 1,

        /// <summary>
        /// The order is placed once the payment is completed
        /// </summary>
        AfterPayment = 2,

        /// <summary>
        /// The payment is started from the one-page checkout
        /// </summary>
        OnePageCheckout = 3
    }
}
