/*
 * Verifies the payment gateway's return to the completed callback and turns it into an authorized
 * or paid order. It compares the resultIndicator query value with the success indicator that
 * RedirectHandler or RedirectOnePageCheckoutHandler saved on the customer as a generic attribute.
 * It then calls the gateway twice: RETRIEVE_ORDER with the saved session id, then
 * RETRIEVE_TRANSACTION with the order id that comes back. That order id is parsed as the order
 * GUID and used to load an existing order or to place one from the cart, depending on
 * CreateOrderMode. After checking the amount it writes an order note, stores the transaction id
 * and marks the order, and every failure returns warnings with order id 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Payments;
using System.Text;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions;
using Nop.Services.Catalog;
using System.Collections.Specialized;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Controllers
{
    public partial class MasterCardHostedCheckoutPaymentController
    {
        /// <summary>
        /// Process MasterCardHosted response after payment
        /// </summary>
        /// <returns>Warnings and the order identifier</returns>
        private async Task<(IList<string> warnings, int orderId)> ProcessResponseAsync()
        {
            // This list is returned on every exit. An empty list together with order id 0 makes
            // CompletedCallbackHandler redirect to the cart instead of showing the error view.
            IList<string> warnings = new List<string>();
            // Debug lines build up here for the whole method and are written through DebugAsync on
            // the failing exits, so one log entry holds every input seen so far.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MasterCardHosted - Inputs:");
            // The empty defaults keep both values non-null when a query key is absent, so the
            // whitespace check below treats missing and blank parameters the same way.
            var resultIndicator = "";
            var checkoutResultIndicator = "";
            if (_httpContextAccessor.HttpContext.Request.Query.ContainsKey("resultIndicator"))
            {
                // StringValues converts implicitly to string, so repeated values for the same key
                // would arrive joined with commas.
                resultIndicator = _httpContextAccessor.HttpContext.Request.Query["resultIndicator"];
            }
            if (_httpContextAccessor.HttpContext.Request.Query.ContainsKey("checkoutResultIndicator"))
            {
                checkoutResultIndicator = _httpContextAccessor.HttpContext.Request.Query["checkoutResultIndicator"];
            }
            if (_showDebugInfo)
            {
                sb.AppendLine($"-- Result Indicator: {resultIndicator}");
                sb.AppendLine($"-- Checkout Result Indicator: {checkoutResultIndicator}");
            }
            // Both query values must be present, although only resultIndicator is compared
            // afterwards.
            if (string.IsNullOrWhiteSpace(resultIndicator) || string.IsNullOrWhiteSpace(checkoutResultIndicator))
            {
                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.1002"));
                if (_showDebugInfo)
                {
                    sb.AppendLine("-- Result Indicator is empty");
                    await DebugAsync(sb.ToString());
                }
                return (warnings, 0);
            }

            // The session id and success indicator were saved on the current customer when the
            // payment page was built. They tie this callback to that checkout session.
            var customer = await _workContext.GetCurrentCustomerAsync();
            var sessionId = await _genericAttributeService.GetAttributeAsync<string>(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID);
            var checkoutResult = await _genericAttributeService.GetAttributeAsync<string>(customer, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR);
            if (_showDebugInfo)
            {
                sb.AppendLine($"-- SessionId from GenericAttribute: {sessionId}");
                sb.AppendLine($"-- SuccessIndicator from GenericAttribute: {checkoutResult}");
            }
            // Without the stored values there is nothing to check the callback against, so
            // processing stops before any gateway call.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(checkoutResult))
            {
                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.1003"));
                if (_showDebugInfo)
                {
                    sb.AppendLine("-- SessionId or SuccessIndicator is empty");
                    await DebugAsync(sb.ToString());
                }
                return (warnings, 0);
            }
            // The comparison ignores case, so a stored "abc123" and a query value of "ABC123"
            // pass.
            if (!checkoutResult.Equals(resultIndicator, StringComparison.InvariantCultureIgnoreCase))
            {
                warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.1003"));
                if (_showDebugInfo)
                {
                    sb.AppendLine("-- SuccessIndicator does not match Result Indicator");
                    await DebugAsync(sb.ToString());
                }
                return (warnings, 0);
            }
            // The first gateway call is RETRIEVE_ORDER, with the stored session id sent as
            // order.id.
            var nvc = new NameValueCollection
            {
                { "apiOperation", "RETRIEVE_ORDER" },
                { "order.id", sessionId }
            };
            // The endpoint and credentials come from the settings that were decrypted in the
            // constructor.
            var request = new MasterCardRequest()
            {
                ApiEndpoint = _masterCardHostedCheckoutSettings.ApiEndpoint,
                MerchantId = _masterCardHostedCheckoutSettings.MerchantId,
                Password = _masterCardHostedCheckoutSettings.Password,
                UseSandbox = _masterCardHostedCheckoutSettings.UseSandbox,
                RequestValueCollection = nvc
            };
            // Exceptions from the gateway calls, the order lookup or placement, and the updates
            // are caught below and turned into a warning. This includes the currency-not-found
            // exception thrown further down.
            try
            {
                var response = await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, _showDebugInfo);
                if (response.HasErrorMessage())
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.1004"), response.ErrorDescription));
                    if (_showDebugInfo)
                    {
                        sb.AppendLine($"Error: {response.ErrorDescription}");
                        await DebugAsync(sb.ToString());
                    }
                    return (warnings, 0);
                }
                // The second call, RETRIEVE_TRANSACTION, uses the order id returned by the first
                // call. Its response supplies the total, the transaction id and the wallet
                // provider read below.
                nvc = new NameValueCollection
                {
                    { "apiOperation", "RETRIEVE_TRANSACTION" },
                    { "transaction.acquirer.transactionId", response.OrderId }
                };
                request = new MasterCardRequest()
                {
                    ApiEndpoint = _masterCardHostedCheckoutSettings.ApiEndpoint,
                    MerchantId = _masterCardHostedCheckoutSettings.MerchantId,
                    Password = _masterCardHostedCheckoutSettings.Password,
                    UseSandbox = _masterCardHostedCheckoutSettings.UseSandbox,
                    RequestValueCollection = nvc
                };
                var transactionResponse = await MasterCardHostedCheckoutHelper.ExecuteMethodAsync(request, _showDebugInfo);
                if (transactionResponse.HasErrorMessage())
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.1004"), transactionResponse.ErrorDescription));
                    if (_showDebugInfo)
                    {
                        sb.AppendLine($"Error: {transactionResponse.ErrorDescription}");
                        await DebugAsync(sb.ToString());
                    }
                    return (warnings, 0);
                }
                // The gateway order id holds the GUID passed in when the session was created:
                // order.OrderGuid from RedirectHandler, or a new GUID from
                // RedirectOnePageCheckoutHandler.
                if (!Guid.TryParse(response.OrderId, out Guid guid))
                {
                    if (_showDebugInfo)
                    {
                        sb.AppendLine($"-- Order Id not a Guid: {response.OrderId}");
                        await DebugAsync(sb.ToString());
                    }
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.2003"), response.OrderId));
                    return (warnings, 0);
                }
                // A missing total becomes an empty string, which fails the parse below and returns
                // a warning.
                var totalStr = transactionResponse.ResponseValueCollection[PluginLog.TotalAmount];
                if (totalStr == null)
                    totalStr = "";
                // The en-US number format means a value such as "1,234.50" reads as 1234.50
                // whatever the server culture.
                if (!decimal.TryParse(totalStr, NumberStyles.Number, new CultureInfo("en-US").NumberFormat, out decimal total))
                {
                    warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.2004"));
                    return (warnings, 0);
                }
                Order order = null;
                // In BeforePayment mode the order already exists under this GUID. Otherwise the
                // order is placed now from the current cart, and it reuses the GUID from the
                // gateway.
                if (_masterCardHostedCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment)
                {
                    order = await _orderService.GetOrderByGuidAsync(guid);
                }
                else
                {
                    (order, warnings) = await PlaceOrderAsync(guid);
                    // PlaceOrderAsync replaces the warnings list. Any entry means placement failed
                    // and the order is null.
                    if (warnings.Any())
                    {
                        // There was a problem placing order
                        sb.AppendLine();
                        foreach (var item in warnings)
                        {
                            sb.AppendLine($"-- {item}");
                        }
                        if (_showDebugInfo)
                        {
                            await DebugAsync(sb.ToString());
                        }
                        return (warnings, 0);
                    }
                }
                // This is reached when GetOrderByGuidAsync finds no order with that GUID.
                if (order == null)
                {
                    if (_showDebugInfo)
                    {
                        sb.AppendLine($"-- Order GUID Not Found: {transactionResponse.OrderId}");
                        await DebugAsync(sb.ToString());
                    }
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.2002"), transactionResponse.OrderId));
                    return (warnings, 0);
                }
                await DebugAsync($"Step ({nameof(ProcessResponseAsync)}) : OrderId {order.Id}");
                // An order that cannot be marked paid, for example one already paid, returns with
                // whatever warnings exist. In BeforePayment mode that list is empty, so the caller
                // redirects to the cart.
                if (!_orderProcessingService.CanMarkOrderAsPaid(order))
                {
                    if (_showDebugInfo)
                    {
                        sb.AppendLine();
                        foreach (var item in warnings)
                        {
                            sb.AppendLine($"-- {item}");
                        }
                        await DebugAsync(sb.ToString());
                    }
                    return (warnings, 0);
                }

                // Need to validate the amount being paid versus the amount in the order.  Have to convert to the currency used when the order was sent since the total may have changed
                await DebugAsync($"Step ({nameof(ProcessResponseAsync)}) : Compare Order Total....");
                // The order total is converted into the currency the session was priced in, chosen
                // the same way as in RedirectHandler: the order's customer currency code when
                // multi-currency is on, otherwise the primary store currency.
                var orderTotal = order.OrderTotal;
                var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
                if (_masterCardHostedCheckoutSettings.SupportMultiCurrency)
                {
                    currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                }
                if (currency == null)
                {
                    throw new NopException("Currency not found.");
                }
                await DebugAsync($"Step ({nameof(ProcessResponseAsync)}) : Convert Order Total....");
                orderTotal = await currency.ConvertAmountToCurrencyAsync(orderTotal);

                // Only the converted order total is rounded to 2 places, with the default to-even
                // rounding. The gateway total is compared as parsed, so a converted 25.499 rounds
                // to 25.50 and matches a gateway total of "25.50".
                if (Math.Round(orderTotal, 2) != total)
                {
                    warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.3007"), orderTotal, totalStr));
                    if (_showDebugInfo)
                    {
                        sb.AppendLine();
                        foreach (var item in warnings)
                        {
                            sb.AppendLine($"-- {item}");
                        }
                        await DebugAsync(sb.ToString());
                    }
                    return (warnings, 0);
                }
                //Get and record the transaction id
                await DebugAsync($"Step ({nameof(ProcessResponseAsync)}) : Recording Order Note....");
                // A missing transaction id becomes empty. The note is still written, but no
                // transaction id field is set below.
                var transactionId = transactionResponse.ResponseValueCollection[PluginLog.TransactionId] ?? "";

                // This note is internal (DisplayToCustomer is false) and records the identifiers
                // that link the order to the gateway session.
                StringBuilder message = new StringBuilder();
                message.AppendLine("MasterCardHosted Payment");
                message.AppendLine($"-- MerchantId : {_masterCardHostedCheckoutSettings.MerchantId}");
                message.AppendLine($"-- SessionId : {sessionId}");
                message.AppendLine($"-- Check Result : {checkoutResult}");
                message.AppendLine($"-- TransactionId : {transactionId}");
                var walletProvider = transactionResponse.ResponseValueCollection[PluginLog.WalletProvider] ?? "";
                if (!string.IsNullOrWhiteSpace(walletProvider))
                {
                    message.AppendLine($"-- WalletProvider : {walletProvider}");
                }

                await _orderService.InsertOrderNoteAsync(new Nop.Core.Domain.Orders.OrderNote()
                {
                    OrderId = order.Id,
                    Note = message.ToString(),
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });
                await DebugAsync($"Step ({nameof(ProcessResponseAsync)}) : Transaction Id : {transactionId}");
                // If any product in the order is recurring, the id is stored as the subscription
                // transaction id. Otherwise TransactMode decides between the authorization and
                // capture fields.
                if (!string.IsNullOrWhiteSpace(transactionId))
                {
                    // See if any recurring products in the order
                    var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    var productIds = orderItems.Select(o => o.ProductId).ToArray();
                    var products = await _productService.GetProductsByIdsAsync(productIds);
                    if (products.Any(p => p.IsRecurring))
                    {
                        order.SubscriptionTransactionId = transactionId;
                    }
                    else
                    {
                        //MasterCardHosted (Auth or sale)
                        if (_masterCardHostedCheckoutSettings.TransactMode == Domain.TransactMode.Authorize)
                        {
                            order.AuthorizationTransactionId = transactionId;
                        }
                        else
                        {
                            order.CaptureTransactionId = transactionId;
                        }
                    }
                }
                // This saves the transaction id fields set above before the order processing
                // service changes the payment status.
                await _orderService.UpdateOrderAsync(order);
                await DebugAsync($"Step ({nameof(ProcessResponseAsync)}) : Order Updated, Transaction Id : {transactionId}");
                // TransactMode alone picks the status change, even when the id went into the
                // subscription field.
                if (_masterCardHostedCheckoutSettings.TransactMode == Domain.TransactMode.Authorize)
                {
                    await _orderProcessingService.MarkAsAuthorizedAsync(order);
                }
                else
                {
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
                }
                // This is the only exit with a non-zero order id.
                return (warnings, order.Id);
            }
            catch (Exception exc)
            {
                // The inner exception's message is used when there is one, otherwise the outer
                // exception's message.
                var note = exc.InnerException != null ? exc.InnerException.Message : exc.Message;
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.MASTERCARD.RESPONSE.1004"), note));
                if (_showDebugInfo)
                {
                    sb.AppendLine($"Error: {note}");
                    await DebugAsync(sb.ToString());
                }
                return (warnings, 0);
            }
        }
    }
}
