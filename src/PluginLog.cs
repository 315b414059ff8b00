/*
 * Fixed names, paths, format strings and response field keys shared across the plugin.
 */
using System;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    public static class PluginLog
    {
        public static string SystemName => "MasterCardHostedCheckout";

        public static string SystemName2 => "MasterCard";

        /// <summary>
        /// Prefix that locale file names must start with to be loaded as resources.
        /// </summary>
        public static string SystemName2All => "MasterCard-Hosted-Checkout";

        public static string SystemName3 => "Pagos MelveVo con MasterCard Hosted Card";
        
        /// <summary>
        /// Plugin folder name; the locale loader looks for XML files in its Locales subfolder.
        /// </summary>
        public static string Folder => "MelveVo.Plugin.Payments.MasterCardHostedCheckout";

        public static DateTime NopCommerceReleaseDate => new(2022, 12, 20);

        /// <summary>
        /// Composite format string whose {0} takes the error detail.
        /// </summary>
        public static string Error => "Error: {0}";

        public static string CheckoutCompletedRoute => "CheckoutCompleted";

        //campos de la respuesta RETRIEVE_TRANSACTION
        public static string TotalAmount => "transaction.amount";

        public static string TransactionId => "transaction.id";

        public static string WalletProvider => "order.walletProvider";
    }
}
