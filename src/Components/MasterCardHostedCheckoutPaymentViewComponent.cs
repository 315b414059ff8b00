/*
 * Builds the payment info model for the hosted checkout payment step and renders it with the
 * PaymentInfoOnePage view. In one-page-checkout mode it returns at once with an empty model.
 * Otherwise it reads the current store, customer and cart, computes the cart total and tax,
 * converts both into the chosen currency, and has the helper build a gateway request. On the
 * shopping cart page it only sets a redirect URL. Elsewhere it executes the request and stores the
 * returned session id and success indicator as generic attributes on the customer. Failures in
 * that last stage become model warnings, while an empty cart, a null total or a null currency
 * throw.
 */
namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Components;

using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;

using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;

using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Services.Orders;
using Nop.Services.Common;
using Nop.Web.Framework.Components;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Customers;

/// <summary>
/// Represents a view component
/// </summary>
[ViewComponent(Name = MasterCardHostedCheckoutDefaults.PaymentViewComponent)]
public class MasterCardHostedCheckoutPaymentViewComponent : NopViewComponent
{
    private readonly ICustomerService _customerService;
    private readonly ICurrencyService _currencyService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly CurrencySettings _currencySettings;
    private readonly MasterCardHostedCheckoutSettings _masterCardHostedCheckoutSettings;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public MasterCardHostedCheckoutPaymentViewComponent(
        ICustomerService customerService,
        ICurrencyService currencyService,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        IGenericAttributeService genericAttributeService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        CurrencySettings currencySettings,
        MasterCardHostedCheckoutSettings masterCardHostedCheckoutSettings
        )
    {
        _customerService = customerService;
        _currencyService = currencyService;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _genericAttributeService = genericAttributeService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _currencySettings = currencySettings;
        // Credentials are decrypted once per component instance by blocking on the async call, and
        // every member then uses the settings object that call returns rather than the injected
        // one.
        _masterCardHostedCheckoutSettings = masterCardHostedCheckoutSettings.DecryptCredentialsAsync().Result;
        // The debug flag is read once here, so a settings change only takes effect for instances
        // created afterwards.
        this._showDebugInfo = this._masterCardHostedCheckoutSettings.showDebugInfo;
        this._zendatraLogger = new(this._showDebugInfo);
    }

    /// <summary>
    /// Writes only when debug output is enabled and the logger exists; otherwise the message is
    /// dropped without error.
    /// </summary>
    private async Task PrintViewComponentLogMessage(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// For example, "PaymentInfoOnePage" becomes ViewsPath followed by
    /// "MasterCardHostedCheckout/PaymentInfoOnePage.cshtml".
    /// </summary>
    protected string GetViewName(string viewname)
    {
        return $"{MasterCardHostedCheckoutDefaults.ViewsPath}MasterCardHostedCheckout/{viewname}.cshtml";
    }

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var paymentInfoModel = new PaymentInfoModel();
        // This mode skips all cart and gateway work and renders the same view as the end of the
        // method, with no session, totals or warnings set.
        if(_masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.OnePageCheckout)
        {
            return View(GetViewName("PaymentInfoOnePage"), paymentInfoModel);
        }

        var currentStore = await _storeContext.GetCurrentStoreAsync();

        //customer
        var customer = await _workContext.GetCurrentCustomerAsync();

        //get shopping cart items
        IList<ShoppingCartItem> cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, currentStore.Id);
        // This and the two checks below sit outside the try block, so they surface as exceptions
        // rather than as model warnings.
        if (!cart.Any())
            throw new NopException("Your cart is empty");

        (decimal? orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);

        if (!orderTotal.HasValue)
        {
            throw new NopException("Cart total is NULL.");
        }

        // The primary store currency is the default, and the customer's working currency replaces
        // it only when multi-currency support is on; the null check below covers both sources.
        var cartCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        if (_masterCardHostedCheckoutSettings.SupportMultiCurrency)
        {
            cartCurrency = await _workContext.GetWorkingCurrencyAsync();
        }

        if (cartCurrency is null)
        {
            throw new NopException("Cart currency is NULL.");
        }

        // The returned amount replaces the computed total, so the gateway request and the model's
        // OrderTotal both use this converted value.
        orderTotal = await cartCurrency.ConvertAmountToCurrencyAsync(orderTotal.Value);

        var language = await _workContext.GetWorkingLanguageAsync();

        //tax
        (decimal shoppingCartTax, _) = await _orderTotalCalculationService.GetTaxTotalAsync(cart, usePaymentMethodAdditionalFee: true);

        // Only a positive tax is converted; zero stays zero and is passed on unchanged.
        if (shoppingCartTax > decimal.Zero)
        {
            shoppingCartTax = await cartCurrency.ConvertAmountToCurrencyAsync(shoppingCartTax);
        }

        //addresses
        Address? billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // Either address may be null, for example for a guest without saved addresses, and both
        // are passed to the helper as they are.
        Address? shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);

        // A fresh GUID is generated on every invocation. The cancel and return URLs are absolute,
        // built with the current request protocol and the working language's SEO code as the
        // storeLocation route value.
        var masterCardRequest = await MasterCardHostedCheckoutHelper.CreateMasterCardRequestAsync(
            masterCardHostedCheckoutSettings: _masterCardHostedCheckoutSettings,
            billingAddress: billingAddress,
            shippingAddress: shippingAddress,
            store: currentStore,
            customer: customer,
            currency: cartCurrency,
            orderTotal: orderTotal.Value,
            orderTaxTotal: shoppingCartTax,
            guid: Guid.NewGuid().ToString(),
            cancelUrl: Url.RouteUrl(MasterCardHostedCheckoutDefaults.CancelCallbackHandlerRoute, new { storeLocation = language.UniqueSeoCode }, _webHelper.GetCurrentRequestProtocol()),
            returnUrl: Url.RouteUrl(MasterCardHostedCheckoutDefaults.CompletedCallbackHandlerRoute, new { storeLocation = language.UniqueSeoCode }, _webHelper.GetCurrentRequestProtocol()));

        // When debugging, this dumps the customer's address ids and every key and value of the
        // outgoing request to the plugin logger.
        if (_showDebugInfo)
        {
            var print_requests = new StringBuilder();
            print_requests.AppendLine("===============ViewComponent invokeasync function=======");
            print_requests.AppendLine($"Billing address id: {customer.BillingAddressId}");
            print_requests.AppendLine($"Shipping address id: {customer.ShippingAddressId}");

            foreach (var key in masterCardRequest.RequestValueCollection.AllKeys)
            {
                print_requests.AppendLine($"api.{key} = {masterCardRequest.RequestValueCollection[key]}");
            }

            await PrintViewComponentLogMessage(print_requests.ToString());
        }

        var routeValues = ViewComponentContext.ViewContext.RouteData;

        try
        {
            // If either route value is absent, the cast gives null and the comparison below
            // throws; the catch then turns that into a warning.
            var controllerName = (string)routeValues.Values["controller"];
            var actionName = (string)routeValues.Values["action"];
            // Rendering from the shopping cart page makes no gateway call and only supplies the
            // route to redirect to the one-page checkout handler.
            if (controllerName.Equals("ShoppingCart", StringComparison.InvariantCultureIgnoreCase) && actionName.Equals("OpenShoppingCart", StringComparison.InvariantCultureIgnoreCase))
            {
                paymentInfoModel.RedirectUrl = Url.RouteUrl(MasterCardHostedCheckoutDefaults.RedirectOnePageCheckoutHandlerRoute);
            }
            else
            {
                // The gateway call runs only outside the shopping cart page, and the connection
                // and amount fields below are filled on the model whether or not the call reports
                // an error.
                var result = await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(masterCardRequest, _showDebugInfo);

                paymentInfoModel.ApiEndpoint = this._masterCardHostedCheckoutSettings.ApiEndpoint;
                paymentInfoModel.MerchantId = this._masterCardHostedCheckoutSettings.MerchantId;
                paymentInfoModel.UseSandbox = this._masterCardHostedCheckoutSettings.UseSandbox;
                paymentInfoModel.PaymentMode = this._masterCardHostedCheckoutSettings.PaymentMode;
                paymentInfoModel.CurrencyCode = cartCurrency.CurrencyCode;
                paymentInfoModel.OrderTotal = orderTotal.Value;

                // On an error the description becomes a warning and no session data is saved, so
                // the customer keeps any values saved on an earlier call.
                if (result.HasErrorMessage())
                {
                    paymentInfoModel.Warnings.Add(result.ErrorDescription);
                }
                else
                {
                    paymentInfoModel.SessionId = result.SessionId;
                    //save checkout session data for the customer
                    await _genericAttributeService.SaveAttributeAsync(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID, result.SessionId);
                    // The success indicator is saved under its own key next to the session id, so
                    // both values can be read back from the customer on later requests.
                    await _genericAttributeService.SaveAttributeAsync(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR, result.SuccessIndicator);
                }
            }
        }
        catch (Exception exc)
        {
            // Any exception from the route check, the gateway call or the attribute saves is
            // reduced to its message, and the view is still rendered.
            paymentInfoModel.Warnings.Add(exc.Message);
        }

        // Every path that does not throw ends in this same view, and the model's content tells the
        // view which case occurred.
        return View(GetViewName("PaymentInfoOnePage"), paymentInfoModel);
    }
}
