/*
 * Registers the plugin's HTTP endpoints with ASP.NET Core routing: one webhook route and five
 * callback or redirect routes, each bound by name from MasterCardHostedCheckoutDefaults to an
 * action of the MasterCardHostedCheckoutPayment controller. Only the callback and redirect routes
 * carry the language segment produced by the base provider.
 */
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // The pattern comes from BaseRouteProvider and forms the leading language segment of
            // every callback URL below.
            string lang = GetLanguageRoutePattern();

            #region Webhook handler

            // The webhook path has no language segment, so it keeps one fixed URL.
            endpointRouteBuilder.MapControllerRoute(MasterCardHostedCheckoutDefaults.WebhookRoute, "plugins/mastercardhostedcheckoutpayment/webhookeventshandler",
                new { controller = "MasterCardHostedCheckoutPayment", action = "WebhookEventsHandler" });

            #endregion

            #region Callback handlers

            // The trailing slash separates the language segment from the plugin path in each
            // interpolated template.
            var langUrl = $"{lang}/";

            endpointRouteBuilder.MapControllerRoute(MasterCardHostedCheckoutDefaults.CompletedCallbackHandlerRoute, $"{langUrl}plugins/mastercardhostedcheckoutpayment/completedcallbackhandler",
                new { controller = "MasterCardHostedCheckoutPayment", action = "CompletedCallbackHandler" });

            endpointRouteBuilder.MapControllerRoute(MasterCardHostedCheckoutDefaults.CancelCallbackHandlerRoute, $"{langUrl}plugins/mastercardhostedcheckoutpayment/cancelcallbackhandler",
                new { controller = "MasterCardHostedCheckoutPayment", action = "CancelCallbackHandler" });

            endpointRouteBuilder.MapControllerRoute(MasterCardHostedCheckoutDefaults.ErrorCallbackHandlerRoute, $"{langUrl}plugins/mastercardhostedcheckoutpayment/errorcallbackhandler",
                new { controller = "MasterCardHostedCheckoutPayment", action = "ErrorCallbackHandler" });

            // The doubled braces escape interpolation and leave the optional parameter {orderId?},
            // so both .../redirecthandler and .../redirecthandler/42 match, the latter binding
            // orderId to 42.
            endpointRouteBuilder.MapControllerRoute(MasterCardHostedCheckoutDefaults.RedirectHandlerRoute, $"{langUrl}plugins/mastercardhostedcheckoutpayment/redirecthandler/{{orderId?}}",
                new { controller = "MasterCardHostedCheckoutPayment", action = "RedirectHandler" });

            // This route takes no parameters.
            endpointRouteBuilder.MapControllerRoute(MasterCardHostedCheckoutDefaults.RedirectOnePageCheckoutHandlerRoute, $"{langUrl}plugins/mastercardhostedcheckoutpayment/redirectonepagecheckouthandler",
                new { controller = "MasterCardHostedCheckoutPayment", action = "RedirectOnePageCheckoutHandler" });

            #endregion
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 100;
    }
}
