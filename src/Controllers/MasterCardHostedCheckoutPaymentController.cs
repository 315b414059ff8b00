/*
 * Controller for the hosted checkout payment flow of the store platform. RedirectHandler, which
 * starts from an existing order, and RedirectOnePageCheckoutHandler, which starts from the current
 * cart, each create a gateway payment session. They save its session id and success indicator on
 * the customer as generic attributes and render the PaymentInfo view with the session id. The
 * cancel and completed return URLs built there lead to CancelCallbackHandler and to
 * CompletedCallbackHandler, which hands off to ProcessResponseAsync; that method reads the saved
 * attributes and calls PlaceOrderAsync when orders are created after payment. The constructor
 * decrypts the plugin settings once and fixes the debug flag that gates all DebugAsync output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework.Controllers;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers;
using Nop.Services.Catalog;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models;
using System.Net.Http;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Microsoft.AspNetCore.Http.Extensions;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Controllers
{
    public partial class MasterCardHostedCheckoutPaymentController : BasePaymentController
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IShippingPluginManager _shippingPluginManager;
        private readonly ISettingService _settingService;
        private readonly ICurrencyService _currencyService;
        private readonly ILocalizationService _localizationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IStoreContext _storeContext;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ICustomerService _customerService;
        private readonly IAddressService _addressService;
        private readonly IOrderService _orderService;
        private readonly IProductService _productService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CurrencySettings _currencySettings;
        /// <summary>
        /// These settings are held in decrypted form for the controller's lifetime. RedirectHandler
        /// instead loads and decrypts the settings of the order's store.
        /// </summary>
        private readonly MasterCardHostedCheckoutSettings _masterCardHostedCheckoutSettings;
        /// <summary>
        /// The flag is copied from the settings once per controller instance. It gates DebugAsync
        /// and every block that builds debug text.
        /// </summary>
        private bool _showDebugInfo;
        /// <summary>
        /// The logger is created with the same flag.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor
        public MasterCardHostedCheckoutPaymentController(IHttpContextAccessor httpContextAccessor,
            IShippingPluginManager shippingPluginManager,
            ISettingService settingService,
            ICurrencyService currencyService,
            ILocalizationService localizationService,
            IGenericAttributeService genericAttributeService,
            IStoreContext storeContext,
            IPaymentPluginManager paymentPluginManager,
            ICustomerService customerService,
            IAddressService addressService,
            IOrderService orderService,
            IProductService productService,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            IWorkContext workContext, 
            IWebHelper webHelper,
            ILogger logger,
            CurrencySettings currencySettings,
            MasterCardHostedCheckoutSettings masterCardHostedCheckoutSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _shippingPluginManager = shippingPluginManager;
            _settingService = settingService;
            _currencyService = currencyService;
            _localizationService = localizationService;
            _genericAttributeService = genericAttributeService;
            _storeContext = storeContext;
            _paymentPluginManager = paymentPluginManager;
            _customerService = customerService;
            _addressService = addressService;
            _orderService = orderService;
            _productService = productService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _workContext = workContext;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            // Credentials are decrypted here once, so every action works with the decrypted values
            // and not the stored form.
            _masterCardHostedCheckoutSettings = masterCardHostedCheckoutSettings.DecryptCredentialsAsync().Result;
            // The debug flag must be read after decryption, because it comes from the decrypted
            // settings object.
            _showDebugInfo = _masterCardHostedCheckoutSettings.showDebugInfo;
            _zendatraLogger = new(_showDebugInfo);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Nothing is written unless the debug flag is on and the logger exists.
        /// </summary>
        private async Task DebugAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }
        /// <summary>
        /// The view path is the prefix plus the name plus ".cshtml". For example, "ErrorMessage"
        /// becomes ViewsPath followed by "ErrorMessage.cshtml".
        /// </summary>
        private string GetView(string name)
        {
            return MasterCardHostedCheckoutDefaults.ViewsPath + name + ".cshtml";
        }
        /// <summary>
        /// Place order
        /// </summary>
        /// <param name="orderGuid">Order GUID</param>
        /// <returns>Placed order and warnings</returns>
        private async Task<(Order order, IList<string> warnings)> PlaceOrderAsync(Guid orderGuid)
        {
            // The order is placed from the current customer's cart in the current store, using the
            // GUID that the gateway echoed back.
            await DebugAsync($"Step ({nameof(PlaceOrderAsync)})....");
            var warnings = new List<string>();
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
                ShoppingCartType.ShoppingCart, store.Id);
            // An empty cart returns a null order with a warning, which ProcessResponseAsync
            // reports as a failure.
            if (!cart.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.MASTERCARDHOSTEDCHECKOUT.CartEmpty"));
                return (null, warnings);
            }
            // The cart total must be computable before an order can be placed.
            var cartTotal = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (!cartTotal.shoppingCartTotal.HasValue)
            {
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.MASTERCARDHOSTEDCHECKOUT.UnableToDetermineOrderTotal"));
                return (null, warnings);
            }
            try
            {                
                //Set the current chosen payment method
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                    PluginLog.SystemName, store.Id);
                // Passing the gateway's GUID as OrderGuid gives the placed order the same GUID
                // that the payment session was created with.
                var paymentProcessor = new ProcessPaymentRequest()
                {
                    StoreId = store.Id,
                    CustomerId = customer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,
                    OrderGuid = orderGuid
                };
                var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(paymentProcessor);
                // On success the session's stored payment request is cleared, so a later checkout
                // does not reuse it.
                if (placeOrderResult.Success)
                {
                    // Remove any current process payment request
                    HttpContext.Session.Set<ProcessPaymentRequest>("OrderPaymentInfo", null);
                    return (placeOrderResult.PlacedOrder, warnings);
                }
                warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.MASTERCARDHOSTEDCHECKOUT.PaymentIssue"));
                // Each error from placement is passed through the PluginLog.Error format after the
                // general payment-issue warning.
                foreach (var error in placeOrderResult.Errors)
                {
                    warnings.Add(string.Format(PluginLog.Error, error));
                }
            }
            catch (Exception exc)
            {
                // The exception message is formatted into the payment-issue resource text.
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.MASTERCARDHOSTEDCHECKOUT.PaymentIssue"), exc.InnerException?.Message ?? exc.Message));
            }
            // Every null-order return carries at least one warning, which is what
            // ProcessResponseAsync checks to detect a failed placement.
            return (null, warnings);
        }
        /// <summary>
        /// The action fails when the plugin is not loaded or not active. Otherwise it only logs the
        /// request when debug is on and renders an empty error view, without processing any event.
        /// </summary>
        public async Task<IActionResult> WebhookEventsHandler()
        {
            //load settings
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as MasterCardHostedCheckoutProcessor;
            if (paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod))
            {
                throw new NopException($"{PluginLog.Error} - WebhookEventsHandler");
            }
            if (_showDebugInfo)
            {
                var messageRequest = await Request.DebugHTTPRequestAsync("WebhookEventsHandler");
                await DebugAsync(messageRequest);
            }
            ErrorMessageModel model = new ErrorMessageModel();
            return View(GetView("ErrorMessage"), model);
        }
        /// <summary>
        /// This is the return target for a completed payment, and it fails like the webhook when
        /// the plugin is missing or inactive.
        /// </summary>
        public async Task<IActionResult> CompletedCallbackHandler()
        {
            //load settings
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as MasterCardHostedCheckoutProcessor;
            if (paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod))
            {
                throw new NopException($"{PluginLog.Error} - CompletedCallbackHandler");
            }

            if (_showDebugInfo)
            {
                var messageRequest = await Request.DebugHTTPRequestAsync("CompletedCallbackHandler");
                await DebugAsync(messageRequest);
            }
            // ProcessResponseAsync returns a non-zero order id only when the order was authorized
            // or marked paid.
            var (warnings, orderId) = await ProcessResponseAsync();
            if (orderId!=0)
            {
                return RedirectToRoute(PluginLog.CheckoutCompletedRoute, new { orderId });
            }
            // No warnings and no order id happens when the order cannot be marked paid and no
            // warnings were collected. The customer is sent back to the cart.
            if (warnings.Any() == false)
            {
                return RedirectToAction("Cart", "ShoppingCart", new { area = "" });
            }
            StringBuilder message = new StringBuilder();
            foreach (var item in warnings)
            {
                message.AppendLine(string.Format(PluginLog.Error, item));
            }
            // Warnings are always written to the store log, whether or not debug is on.
            await _logger.ErrorAsync(message.ToString());
            if (_showDebugInfo)
            {
                message = new StringBuilder();
                message.AppendLine("Error Processing Response: ");
                foreach (var item in warnings)
                {
                    message.AppendLine(string.Format(PluginLog.Error, item));
                }
                await DebugAsync(message.ToString());
            }
            //order cannot be created
            var errorModel = new ErrorMessageModel();
            errorModel.Warnings = warnings;
            return View(GetView("ErrorMessage"), errorModel);
        }
        /// <summary>
        /// Every path redirects to the shopping cart, whatever the order creation mode.
        /// </summary>
        public async Task<IActionResult> CancelCallbackHandler()
        {
            if (_showDebugInfo)
            {
                var messageRequest = await Request.DebugHTTPRequestAsync("CancelCallbackHandler");
                await DebugAsync(messageRequest);
            }
            if (_masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
            {
                return RedirectToAction("Cart", "ShoppingCart", new { area = "" });
            }
            return RedirectToAction("Cart", "ShoppingCart", new { area = "" });
        }

        /// <summary>
        /// The message is built from the query parameter named by PluginLog.Error and from "Cause".
        /// With both present it reads " X / Error Cause: Y", and with neither a fixed resource key
        /// string is used.
        /// </summary>
        public async Task<IActionResult> ErrorCallbackHandler()
        {
            if (_showDebugInfo)
            {
                var messageRequest = await Request.DebugHTTPRequestAsync("ErrorCallbackHandler");
                await DebugAsync(messageRequest);
            }
            var message = "";
            if (Request.Query.ContainsKey(PluginLog.Error))
            {
                message += $" {Request.Query[PluginLog.Error]}";
            }
            if (Request.Query.ContainsKey("Cause"))
            {
                message += $" / Error Cause: {Request.Query["Cause"]}";
            }
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "ZENDATRA.MASTERCARD.RESPONSE.1001";
            }
            var model = new ErrorMessageModel();
            model.Warnings.Add(message);
            return View(GetView("ErrorMessage"), model);
        }

        /// <summary>
        /// This builds the payment session for an existing order. The order must exist and belong
        /// to the current customer.
        /// </summary>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            if (_showDebugInfo)
            {
                var messageRequest = await Request.DebugHTTPRequestAsync("RedirectHandler");
                await DebugAsync(messageRequest);
            }
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // The ownership check stops one customer from starting payment for another customer's
            // order id.
            if (order == null || order.CustomerId != (await _workContext.GetCurrentCustomerAsync()).Id)
            {
                var errorModel = new ErrorMessageModel();
                errorModel.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.2001"), orderId));
                return View(GetView("ErrorMessage"), errorModel);
            }

            //load settings
            var settings = await (await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(order.StoreId)).DecryptCredentialsAsync();
            //get the order total
            var orderTotal = order.OrderTotal;
            // The currency is the primary store currency, or the order's customer currency when
            // multi-currency is on. ProcessResponseAsync later makes the same choice when it
            // compares totals.
            Currency currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (settings.SupportMultiCurrency)
            {
                currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            }
            if (currency == null)
            {
                throw new NopException("MasterCardHosted - Currency.");
            }
            orderTotal = await currency.ConvertAmountToCurrencyAsync(orderTotal);
            // Tax is converted only when it is positive, and a zero tax is passed through
            // unchanged.
            decimal orderTaxTotal = order.OrderTax;
            if (orderTaxTotal > decimal.Zero)
            {
                orderTaxTotal = await currency.ConvertAmountToCurrencyAsync(orderTaxTotal);
            }
            
            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            Address shippingAddress = null;
            // The shipping address is loaded only for a positive id, so orders without shipping
            // send a null address.
            if (order.ShippingAddressId.HasValue)
            {
                if (order.ShippingAddressId.Value > 0)
                {
                    shippingAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
                }
            }
            // The order GUID becomes the gateway order id, and ProcessResponseAsync later parses
            // it back. The cancel URL carries the order id, and the completed URL carries the
            // working language's SEO code.
            var request = await MasterCardHostedCheckoutHelper.CreateMasterCardRequestAsync(settings,
                billingAddress,
                shippingAddress,
                await _storeContext.GetCurrentStoreAsync(),
                await _workContext.GetCurrentCustomerAsync(),
                currency,
                orderTotal,
                orderTaxTotal,
                order.OrderGuid.ToString(),
                Url.RouteUrl(MasterCardHostedCheckoutDefaults.CancelCallbackHandlerRoute, new { orderId = order.Id }, _webHelper.GetCurrentRequestProtocol()),
                Url.RouteUrl(MasterCardHostedCheckoutDefaults.CompletedCallbackHandlerRoute, new { uniqueSEOCode = (await _workContext.GetWorkingLanguageAsync()).UniqueSeoCode }, _webHelper.GetCurrentRequestProtocol()));
            var response = await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, _showDebugInfo);
            
            var model = new PaymentInfoModel()
            {
                ApiEndpoint = settings.ApiEndpoint,
                MerchantId = settings.MerchantId,
                UseSandbox = settings.UseSandbox,
                PaymentMode = settings.PaymentMode,
                CurrencyCode = currency.CurrencyCode,
                OrderTotal = orderTotal,
            };
            // When the gateway returns an error, the view shows it and no session attributes are
            // saved, so a later callback fails the attribute check.
            if (!string.IsNullOrWhiteSpace(response.ErrorDescription))
            {
                model.Warnings.Add(response.ErrorDescription);
            }
            else
            {
                // The attributes are saved on the order's customer, who is the current customer
                // after the check above. ProcessResponseAsync reads them back from the current
                // customer.
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                model.SessionId = response.SessionId;
                await _genericAttributeService.SaveAttributeAsync(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID, response.SessionId);
                await _genericAttributeService.SaveAttributeAsync(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR, response.SuccessIndicator);
            }
            return View(GetView("PaymentInfo"), model);
        }
        /// <summary>
        /// This builds a payment session straight from the current cart before any order exists. It
        /// throws rather than rendering warnings when the cart is empty or its total is unknown.
        /// </summary>
        public async Task<IActionResult> RedirectOnePageCheckoutHandler()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var language = await _workContext.GetWorkingLanguageAsync();

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
                ShoppingCartType.ShoppingCart, store.Id);

            if (!cart.Any())
                throw new NopException("Plugins.ZENDATRA.MASTERCARDHOSTEDCHECKOUT.CartEmpty");
            
            var cartTotal = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (!cartTotal.shoppingCartTotal.HasValue)
                throw new NopException("Plugins.ZENDATRA.MASTERCARDHOSTEDCHECKOUT.UnableToDetermineOrderTotal");

            // With multi-currency on, the working currency is used here, whereas RedirectHandler
            // uses the order's currency code.
            Currency currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (_masterCardHostedCheckoutSettings.SupportMultiCurrency)
            {
                currency = await _workContext.GetWorkingCurrencyAsync();
            }
            if (currency == null)
            {
                throw new NopException("MasterCardHosted - Currency.");
            }
            cartTotal.shoppingCartTotal = await currency.ConvertAmountToCurrencyAsync(cartTotal.shoppingCartTotal.Value);
            // Tax comes from the cart calculation and is converted only when positive.
            decimal orderTaxTotal = (await _orderTotalCalculationService.GetTaxTotalAsync(cart)).taxTotal;
            if (orderTaxTotal > decimal.Zero)
            {
                orderTaxTotal = await currency.ConvertAmountToCurrencyAsync(orderTaxTotal);
            }
            
            // The addresses come from the customer's saved billing and shipping addresses rather
            // than from an order.
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);

            // A new random GUID serves as the gateway order id. In AfterPayment mode
            // ProcessResponseAsync passes it to PlaceOrderAsync, so the new order takes this GUID.
            var request = await MasterCardHostedCheckoutHelper.CreateMasterCardRequestAsync(_masterCardHostedCheckoutSettings,
                billingAddress,
                shippingAddress,
                store,
                customer,
                currency,
                cartTotal.shoppingCartTotal.Value,
                orderTaxTotal,
                Guid.NewGuid().ToString(),
                Url.RouteUrl(MasterCardHostedCheckoutDefaults.CancelCallbackHandlerRoute, new { uniqueSEOCode = language.UniqueSeoCode }, _webHelper.GetCurrentRequestProtocol()),
                Url.RouteUrl(MasterCardHostedCheckoutDefaults.CompletedCallbackHandlerRoute, new { uniqueSEOCode = language.UniqueSeoCode }, _webHelper.GetCurrentRequestProtocol())
                );
            var response = await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, _showDebugInfo);
            
            var model = new PaymentInfoModel()
            {
                ApiEndpoint = _masterCardHostedCheckoutSettings.ApiEndpoint,
                MerchantId = _masterCardHostedCheckoutSettings.MerchantId,
                UseSandbox = _masterCardHostedCheckoutSettings.UseSandbox,
                PaymentMode = _masterCardHostedCheckoutSettings.PaymentMode,
                CurrencyCode = currency.CurrencyCode,
                OrderTotal = cartTotal.shoppingCartTotal.Value,
            };
            if (!string.IsNullOrWhiteSpace(response.ErrorDescription))
            {
                model.Warnings.Add(response.ErrorDescription);
            }
            else
            {
                model.SessionId = response.SessionId;
                // These attributes overwrite any left by an earlier session, so only the latest
                // payment page can be confirmed.
                await _genericAttributeService.SaveAttributeAsync(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID, response.SessionId);
                await _genericAttributeService.SaveAttributeAsync(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR, response.SuccessIndicator);
            }
            return View(GetView("PaymentInfo"), model);
        }

        #endregion
    }
}
