namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain
{
    /// <summary>
    /// Represents the gateway transaction mode
    /// </summary>
    public enum TransactMode
    {
        /// <summary>
        /// Authorize only: the payment is captured later
        /// </summary>
        Authorize = 1,

        /// <summary>
        /// Authorize and capture at once
        /// </summary>
        AuthorizeAndCapture = 2
    }
}
