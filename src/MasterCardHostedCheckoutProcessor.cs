using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Components;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;


namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout
{
    /// <summary>
    /// MasterCardHostedCheckoutProcessor processor
    /// </summary>
    public class MasterCardHostedCheckoutProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields
        private readonly IHttpContextAccessor _httpContextAccessor;        
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly ICurrencyService _currencyService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IWebHelper _webHelper;
        private readonly IUrlHelperFactory _urlHelperFactory;
        private readonly IWorkContext _workContext;
        private readonly CurrencySettings _currencySettings;
        private readonly MasterCardHostedCheckoutSettings _masterCardHostedCheckoutSettings;
        private readonly bool _showDebugInfo;
        private ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor
        /// <summary>
        /// MasterCardHostedCheckoutProcessor processor
        /// </summary>
        /// <param name="httpContextAccessor">HTTP context accessor</param>        
        /// <param name="actionContextAccessor">Action context accessor</param>
        /// <param name="localizationService">Localization service</param>
        /// <param name="settingService">Setting service</param>
        /// <param name="currencyService">Currency service</param>
        /// <param name="orderTotalCalculationService">Order total calculation service</param>
        /// <param name="webHelper">Web helper</param>
        /// <param name="urlHelperFactory">URL helper factory</param>
        /// <param name="workContext">Work context</param>
        /// <param name="currencySettings">Currency settings</param>
        /// <param name="masterCardHostedCheckoutSettings">Settings for the MasterCard Hosted Checkout plugin</param>
        public MasterCardHostedCheckoutProcessor(IHttpContextAccessor httpContextAccessor,
           IActionContextAccessor actionContextAccessor,
            ILocalizationService localizationService,
            ISettingService settingService,
            ICurrencyService currencyService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IWebHelper webHelper,
            IUrlHelperFactory urlHelperFactory,
            IWorkContext workContext,
            CurrencySettings currencySettings,
            MasterCardHostedCheckoutSettings masterCardHostedCheckoutSettings)
        {
            _httpContextAccessor = httpContextAccessor;            
            _actionContextAccessor = actionContextAccessor;
            _localizationService = localizationService;
            _settingService = settingService;
            _currencyService = currencyService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _webHelper = webHelper;
            _urlHelperFactory = urlHelperFactory;
            _workContext = workContext;
            _currencySettings = currencySettings;
            _masterCardHostedCheckoutSettings = masterCardHostedCheckoutSettings;
            // Captured once here; a later change to showDebugInfo does not reach an existing
            // instance.
            _showDebugInfo = _masterCardHostedCheckoutSettings.showDebugInfo;
            // The logger gets the same flag, and LogMessageAsync checks it again before logging.
            _zendatraLogger = new ZENDATRALogger(_showDebugInfo);
        }
        #endregion
        /// <summary>
        /// Writes only when debug info is on; otherwise the message is dropped silently.
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        #region Utilities
        /// <summary>
        /// Gets Nop URL Helper
        /// </summary>
        /// <returns>Url helper</returns>
        private IUrlHelper GetUrlHelper()
        {
            return _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
        }
        /// <summary>
        /// Set Request Info
        /// </summary>
        /// <param name="requestArray">The Request Values NameValueCollection</param>
        /// <param name="amount">The amount of the order</param>
        /// <param name="customerCurrencyCode">The customer selected currency code</param>
        /// <param name="masterCardHostedCheckoutSettings">>Settings for the MasterCard Hosted Checkout plugin</param>
        private async Task SetRequestInfo(NameValueCollection requestArray, decimal amount, string customerCurrencyCode,MasterCardHostedCheckoutSettings masterCardHostedCheckoutSettings)
        {
            
            // Amounts go out in the primary store currency unless SupportMultiCurrency is on; then
            // the order's customer currency code picks the currency.
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            if (masterCardHostedCheckoutSettings.SupportMultiCurrency)
            {
                currency = await _currencyService.GetCurrencyByCodeAsync(customerCurrencyCode);               
            }
            
            // Conversion into the chosen currency happens before formatting; the caller's amount
            // is unchanged because decimal is passed by value.
            amount = await currency.ConvertAmountToCurrencyAsync(amount);
            // "0.00#" gives two or three decimals with a dot whatever the server culture: 12.5
            // becomes "12.50" and 12.3456 becomes "12.346".
            requestArray.Add("amount", amount.ToString(@"0.00#", CultureInfo.InvariantCulture));
            // The currency code is sent upper-case whatever its stored case.
            requestArray.Add("currency", currency.CurrencyCode.ToUpper());             

        }



        #endregion

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult();

            // No gateway call happens here; the order starts as Pending and payment is taken
            // outside this method.
            result.NewPaymentStatus = PaymentStatus.Pending;

            return Task.FromResult(result);
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            //redirect
            if (_masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return;            

            // In BeforePayment mode the order already exists, so the customer is sent to the
            // redirect route with its id and the working language's SEO code.
            var order = postProcessPaymentRequest.Order;
            var urlHelper = GetUrlHelper();            
            var languageCode = (await _workContext.GetWorkingLanguageAsync()).UniqueSeoCode;
            // RedirectHandlerRoute is used as a route name, so it must match the name under which
            // that route is registered.
            var url = urlHelper.RouteUrl(MasterCardHostedCheckoutDefaults.RedirectHandlerRoute, new { orderId = order.Id, lang = languageCode });
            _httpContextAccessor.HttpContext.Response.Redirect(url);
        }

        /// <summary>
        /// Returns a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>true - hide; false - display.</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            //you can put any logic here
            //for example, hide this payment method if all products in the cart are downloadable
            //or hide this payment method if current customer is from certain country
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>Additional handling fee</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {

            // Both the fixed fee and the percentage come from the injected settings, not per-store
            // ones.
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
                _masterCardHostedCheckoutSettings.AdditionalFee, _masterCardHostedCheckoutSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;


            // Settings are loaded for the order's own store with credentials decrypted, so on a
            // multi-store site each store's merchant id and password are used instead of the
            // injected settings.
            var masterCardHostedCheckoutSettings =
                await (await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(order.StoreId)).DecryptCredentialsAsync();


            // The order GUID is the gateway reference, the same one refund and void send, so all
            // operations on an order share it.
            NameValueCollection requestArray = new NameValueCollection
            {
                {MasterCardHostedCheckoutHelper.Apiparam_Operation, MasterCardHostedCheckoutHelper.Apicmd_Capture},
                {MasterCardHostedCheckoutHelper.Apiparam_Reference,  order.OrderGuid.ToString()}
            };

            //get other fields
            await SetRequestInfo(requestArray,order.OrderTotal, order.CustomerCurrencyCode,masterCardHostedCheckoutSettings);
            //add random transaction id NEEDED
            requestArray.Add("transaction.id", OrderExtensions.GenerateGuid());


            // A freshly generated transaction.id is sent on each call; the transaction.id that
            // comes back in the response is what gets stored.
            MasterCardRequest request = new MasterCardRequest
            {
                ApiEndpoint = masterCardHostedCheckoutSettings.ApiEndpoint,
                MerchantId = masterCardHostedCheckoutSettings.MerchantId,
                Password = masterCardHostedCheckoutSettings.Password,
                UseSandbox = masterCardHostedCheckoutSettings.UseSandbox,
                RequestValueCollection = requestArray                
            };

            try
            {
                MasterCardResponse masterCardResponse =
                    await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, this._showDebugInfo);

                // Only ErrorDescription counts as failure, as HasErrorMessage defines it.
                if (masterCardResponse.HasErrorMessage())
                {
                    result.AddError(masterCardResponse.ErrorDescription);
                }
                else
                {
                    //store the transid
                    string transid =
                        masterCardResponse.ResponseValueCollection["transaction.id"] ?? "";
                    // A response without transaction.id stores an empty string, not null; refunds
                    // later target order.CaptureTransactionId.
                    result.CaptureTransactionId = transid;
                    result.NewPaymentStatus = PaymentStatus.Paid;
                }
            }
            catch (Exception ex)
            {
                // Any exception, network failures included, becomes an error on the result instead
                // of propagating; the inner exception's message is preferred when there is one.
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            var order = refundPaymentRequest.Order;


            // Per-store settings with decrypted credentials, as in CaptureAsync.
            var masterCardHostedCheckoutSettings =
                await (await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(order.StoreId)).DecryptCredentialsAsync();


            NameValueCollection requestArray = new NameValueCollection
            {
                {MasterCardHostedCheckoutHelper.Apiparam_Operation, MasterCardHostedCheckoutHelper.Apicmd_Refund},
                {MasterCardHostedCheckoutHelper.Apiparam_Reference, order.OrderGuid.ToString()}
             
            };

            //get other fields
            await SetRequestInfo(requestArray,refundPaymentRequest.AmountToRefund, order.CustomerCurrencyCode,masterCardHostedCheckoutSettings);

            // Set transaction details
            requestArray.Add("transaction.id", OrderExtensions.GenerateGuid()); // Must be unique for every transaction
            // A refund targets the capture's transaction id, not the authorization's.
            requestArray.Add("transaction.targetTransactionId", order.CaptureTransactionId);

            MasterCardRequest request = new MasterCardRequest
            {
                ApiEndpoint = masterCardHostedCheckoutSettings.ApiEndpoint,
                MerchantId = masterCardHostedCheckoutSettings.MerchantId,
                Password = masterCardHostedCheckoutSettings.Password,
                UseSandbox = masterCardHostedCheckoutSettings.UseSandbox,
                RequestValueCollection = requestArray
            };

            try
            {
                MasterCardResponse masterCardResponse =
                    await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, this._showDebugInfo);

                if (masterCardResponse.HasErrorMessage())
                {
                    result.AddError(masterCardResponse.ErrorDescription);
                }
                else
                {
                    // The requested kind sets the status first; the total check below may raise it
                    // to Refunded.
                    if (refundPaymentRequest.IsPartialRefund)
                    {
                        result.NewPaymentStatus = PaymentStatus.PartiallyRefunded;
                    }
                    else
                    {
                        result.NewPaymentStatus = PaymentStatus.Refunded;

                    }

                    // Worked example: total 100, already refunded 40, refunding 60 gives 100, so
                    // the status is Refunded even when the request is flagged partial. The
                    // comparison is exact; a sum above the total keeps the status the flag chose.
                    if (order.OrderTotal ==
                        order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                    {
                        result.NewPaymentStatus = PaymentStatus.Refunded;
                    }
                }
            }
            catch (Exception ex)
            {
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            var order = voidPaymentRequest.Order;


            var masterCardHostedCheckoutSettings =
                await (await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(order.StoreId)).DecryptCredentialsAsync();

            // Void sends no amount or currency and targets AuthorizationTransactionId rather than
            // the capture id.
            NameValueCollection requestArray = new NameValueCollection
            {
                {MasterCardHostedCheckoutHelper.Apiparam_Operation, MasterCardHostedCheckoutHelper.Apicmd_Void},
                {MasterCardHostedCheckoutHelper.Apiparam_Reference, order.OrderGuid.ToString()},
                {"transaction.id",OrderExtensions.GenerateGuid()},
                {"transaction.targetTransactionId",order.AuthorizationTransactionId}
            };

            MasterCardRequest request = new MasterCardRequest
            {
                ApiEndpoint = masterCardHostedCheckoutSettings.ApiEndpoint,
                MerchantId = masterCardHostedCheckoutSettings.MerchantId,
                Password = masterCardHostedCheckoutSettings.Password,
                UseSandbox = masterCardHostedCheckoutSettings.UseSandbox,
                RequestValueCollection = requestArray
            };

            try
            {
                MasterCardResponse masterCardResponse =
                    await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, this._showDebugInfo);

                if (masterCardResponse.HasErrorMessage())
                {
                    result.AddError(masterCardResponse.ErrorDescription);
                }
                else
                {
                    result.NewPaymentStatus = PaymentStatus.Voided;
                }
            }
            catch (Exception ex)
            {
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }


            return result;
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult();
            // Recurring payments always fail with this fixed message.
            result.Errors = new[] { "Recurring payment not supported" };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult();
            result.Errors = new[] { "Recurring payment not supported" };
            return Task.FromResult(result);
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var masterCardHostedCheckoutSettings =
              await (await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(order.StoreId)).DecryptCredentialsAsync();

            // Re-posting is offered only when orders are created before payment.
            if (masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                return true;


            return false;
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            var warnings = new List<string>();

            return Task.FromResult<IList<string>>(warnings);
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            var paymentInfo = new ProcessPaymentRequest();

            return Task.FromResult(paymentInfo);
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // GetStoreLocation ends with a slash, so "Admin/" is appended directly.
            return $"{_webHelper.GetStoreLocation()}Admin/{MasterCardHostedCheckoutDefaults.ControllerName}/Configure";
        }

        /// <summary>
        /// Gets a type of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component type</returns>
        public Type GetPublicViewComponent()
        {
            return typeof(MasterCardHostedCheckoutPaymentViewComponent);
        }

        #region Install / Uninstall

        /// <summary>
        /// Install the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task InstallAsync()
        {
            // Order matters for a fresh install: locale resources go in first, overwriting
            // existing values, then settings, activation and the base install.
            await InstallLocaleResources.InstallAsync();
            //settings
            var settings = new MasterCardHostedCheckoutSettings
            {

                ApiEndpoint =
                    "https://api.gateway.mastercard.com/api/rest/version/100/merchant/",
                CreateOrderMode = CreateOrderMode.AfterPayment,
                TransactMode = TransactMode.AuthorizeAndCapture,
                PaymentMode = PaymentMode.Redirect,
                SerialNumber = "",
                AdditionalFee = 0,
                showDebugInfo = false,
                SkipPaymentInfo = false
                
            };
            // Overwrites any settings left from a previous install with these defaults: orders
            // after payment, authorize and capture, redirect mode, debug off.
            await _settingService.SaveSettingAsync(settings);

            //fix for update active=false in PaymentSettings
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            // The method is activated at once; the check keeps the system name from being listed
            // twice.
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public override async Task UninstallAsync()
        {
            
            //locales
            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Payments.MasterCardHostedCheckout");
            
            //fix for update active=false in PaymentSettings
            var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
            // Payment settings are saved only when the name was actually listed.
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            //settings
            await _settingService.DeleteSettingAsync<MasterCardHostedCheckoutSettings>();

            await base.UninstallAsync();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture => true;

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund => true;

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund => true;

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid => true;

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType
        {
            get
            {
                // BeforePayment makes this a redirection method, matching the redirect in
                // PostProcessPaymentAsync; otherwise it is Standard. This reads the injected
                // settings, not per-store ones.
                if (_masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                    return PaymentMethodType.Redirection;

                return PaymentMethodType.Standard;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo => _masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment && _masterCardHostedCheckoutSettings.SkipPaymentInfo;

        #endregion

        #region Methods
        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the payment method description
        /// </returns>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync("MelveVo.Plugins.Payments.MasterCardHostedCheckout.PaymentMethodDescription");
        }




        #endregion
    }
}
