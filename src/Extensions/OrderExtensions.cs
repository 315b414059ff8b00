using System;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions
{
    public static class OrderExtensions
    {
        /// <summary>
        /// Generate a new unique transaction id for a gateway call
        /// </summary>
        public static string GenerateGuid()
        {
            // Default format: 36 characters, lowercase hex with hyphens, and a new value on every
            // call.
            return Guid.NewGuid().ToString();
        }
    }
}
