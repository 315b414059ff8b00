namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// Represents the licence status of the plugin
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Values are set explicitly, so reordering members keeps their numbers.
        /// </summary>
        Unregistered = 0,
        Registered = 1,
        Development = 2,
        Expired = 3,
        TrialExpired = 4,
        BadSerialNumber = 5,
        BadProof = 6,
        ContactToSupport = 7
    }
}
