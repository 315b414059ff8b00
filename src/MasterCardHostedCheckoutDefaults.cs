using System;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class MasterCardHostedCheckoutDefaults
    {
        /// <summary>
        /// Payment info view component name
        /// </summary>
        public const string PaymentViewComponent = "MasterCardHostedCheckoutPayment";

        /// <summary>
        /// Plugin folder name, under which its views lie
        /// </summary>
        public static string SystemName => "Payments.MasterCardHostedCheckout";

        /// <summary>
        /// Path of the plugin views
        /// </summary>
        public static string ViewsPath => $"~/Plugins/{SystemName}/Views/";

        /// <summary>
        /// Settings controller name
        /// </summary>
        public static string ControllerName => "MasterCardHostedCheckoutSettings";

        /// <summary>
        /// Plugin name, as the log shows it
        /// </summary>
        public static string PluginName => "MasterCard Hosted Checkout";

        /// <summary>
        /// Sandbox API endpoint
        /// </summary>
        public static string ApiEndpoint => "https://test-gateway.mastercard.com/api/nvp/version/73";

        /// <summary>
        /// Error text when the gateway gives no response
        /// </summary>
        public static string NoResponseFromServer => "No response from server";

        /// <summary>
        /// Site Payment Completed Callback Handler Route
        /// </summary>
        public static string CompletedCallbackHandlerRoute => "Plugins/MasterCardHostedCheckout/CompletedCallbackHandler";

        /// <summary>
        /// Site Payment Cancel Callback Handler Route
        /// </summary>
        public static string CancelCallbackHandlerRoute => "Plugins/MasterCardHostedCheckout/CancelCallbackHandler";

        /// <summary>
        /// Site Payment Error Callback Handler Route
        /// </summary>
        public static string ErrorCallbackHandlerRoute => "Plugins/MasterCardHostedCheckout/ErrorCallbackHandler";

        /// <summary>
        /// Site Payment Redirect Handler Route
        /// </summary>
        public static string RedirectHandlerRoute => "Plugins/MasterCardHostedCheckout/RedirectHandler";

        /// <summary>
        /// Site Payment Redirect One Page Checkout Handler Route
        /// </summary>
        public static string RedirectOnePageCheckoutHandlerRoute => "Plugins/MasterCardHostedCheckout/RedirectOnePageCheckoutHandler";

        /// <summary>
        /// Site Payment Webhook Route
        /// </summary>
        public static string WebhookRoute => "Plugins/MasterCardHostedCheckout/Webhook";

        /// <summary>
        /// Unlike the properties above, these are settable static fields whose value is their own
        /// name; assigning one changes it for every reader in the process.
        /// </summary>
        public static string MASTERCARDHOSTEDCHECKOUT_SESSIONID = "MASTERCARDHOSTEDCHECKOUT_SESSIONID";
        public static string MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR = "MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR";

        public static string Version => "Safy 4.2.0.0";
        /// <summary>
        /// The doubled backslashes are C# escapes, so each stands for a single character at run
        /// time.
        /// </summary>
        public static string EncryptMask => "Bwy?CR:Z3G%Kn2~\\wv0{$>z@G4)USIERuq{kdwJU+vUVv%I}fMO0g6GhMuEqWAa9><6s G.D?_lYc2kqvqwFb%x>q+nFn?-0l!?rtVb4hd@F8@a661nP2~/&n`!.%/q~.[|+N+'.0Z8Wq3^c>?oP:aj!R*hJd&D3b!G&n:/uCn4d]7'uNwB8q'IG4gW0T6fdefqj<1\\+IJeD_7(`sb1_k3ye^SAK*9S|wuu   +b\\/3?o_C2k[ L^bGfp4FNU+C+2FR6`eu<,GQn!)p.H^R.+/5^*Mc>/n1Qma'p2c[S.i@Q<<XWOuRhFWVhjMoGr>tLwa*;X<^soE_y?y9i_6]F+14|>,a)y4iey24SbWu(m]6xZ";
    }
}
