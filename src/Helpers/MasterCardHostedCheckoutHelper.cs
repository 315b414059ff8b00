/*
 * Builds a form-encoded request that opens a hosted checkout session at the payment gateway, posts
 * it, and turns the reply into a MasterCardResponse. CreateMasterCardRequestAsync fills one
 * NameValueCollection with operation, store, billing, order, tax and shipping fields. It hands
 * that same collection to the Prepare helpers, so each appends its own keys, then wraps the
 * collection with the endpoint and credentials from settings. ExecuteMethodAsync serialises the
 * collection into the POST body, sends it with Basic authentication and parses the '&'-separated
 * reply. Failures while sending or parsing are reported on the returned object; failures before
 * the try block, such as while creating the web request or writing the request log, are thrown.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Helpers
{
    /// <summary>
    /// MasterCardHostedCheckout helper
    /// Represents a helper class
    /// </summary>
    public class MasterCardHostedCheckoutHelper
    {
        /// <summary>
        /// NVP field and operation names the processor sends
        /// </summary>
        public static string Apiparam_Operation => "apiOperation";
        /// <summary>
        /// These keys and operation values are exposed for callers; the checkout-session request
        /// built below writes its own literal operation name and does not read them.
        /// </summary>
        public static string Apiparam_Reference => "order.id";
        public static string Apicmd_Capture => "CAPTURE";
        public static string Apicmd_Refund => "REFUND";
        public static string Apicmd_Void => "VOID";

        /// <summary>
        /// Create new MasterCardRequest object
        /// </summary>
        /// <param name="masterCardHostedCheckoutSettings">MasterCardHostedCheckout settings</param>
        /// <param name="billingAddress">Billing address</param>
        /// <param name="shippingAddress">Shipping address</param>
        /// <param name="store">Store</param>
        /// <param name="customer">Customer</param>
        /// <param name="currency">Currency</param>
        /// <param name="orderTotal">Order total</param>
        /// <param name="orderTaxTotal">Order tax total</param>
        /// <param name="guid">Order guid</param>
        /// <param name="cancelUrl">Payment cancel URL</param>
        /// <param name="returnUrl">Payment return URL</param>
        /// <returns>MasterCardRequest object</returns>
        public static async Task<MasterCardRequest> CreateMasterCardRequestAsync(MasterCardHostedCheckoutSettings masterCardHostedCheckoutSettings,
            Address billingAddress,
            Address shippingAddress,
            Store store,
            Customer customer,
            Currency currency,
            decimal orderTotal,
            decimal orderTaxTotal,
            string guid,
            string cancelUrl,
            string returnUrl)
        {
            #region Creating Request Array

            // NameValueCollection.Add appends rather than replaces, so adding an existing key
            // again would join both values with a comma when read. interaction.operation is
            // AUTHORIZE only when TransactMode is Authorize; every other mode sends PURCHASE.
            var requestArray = new NameValueCollection
            {
                { "apiOperation", "CREATE_CHECKOUT_SESSION" },
                { "interaction.operation", masterCardHostedCheckoutSettings.TransactMode == TransactMode.Authorize ? "AUTHORIZE" : "PURCHASE" },
                { "interaction.merchant.logo", "Sample Merchant"},
                { "interaction.cancelUrl", cancelUrl },
                { "interaction.returnUrl", returnUrl },

                #region Merchant Information MPGS Transaction Mode Request Parameters MasterCardHostedCheckout formatted string.

                {"interaction.merchant.name", masterCardHostedCheckoutSettings.MerchantName},

                #endregion
            };

            // Store, billing, order and shipping fields all land in this one collection; the
            // helpers change requestArray in place and return nothing.
            PrepareStoreInformation(store, requestArray);

            // With no billing address, no billing.* or customer.* keys are sent at all.
            if (billingAddress != null)
                await PrepareBillingAddressAsync(billingAddress, requestArray);

            #region Order information

            // currency must not be null; a code like usd becomes USD. The amount is formatted with
            // two decimals and the invariant culture, so 1234.5 becomes 1234.50, with a dot and no
            // group separator whatever the server culture. The order guid is sent alike as
            // description, reference, order.id and transaction.reference.
            var orderCurrencyCode = currency.CurrencyCode.ToUpper();

            // should substitute order Total
            requestArray.Add("order.amount", orderTotal.ToString("0.00", CultureInfo.InvariantCulture));

            // should substitute order currency
            requestArray.Add("order.currency", orderCurrencyCode);

            // should substitute order guid
            requestArray.Add("order.description", guid);

            // should substitute order guid
            requestArray.Add("order.reference", guid);

            // should substitute order guid
            requestArray.Add("order.id", guid);

            // should substitute merchantOrderReference
            requestArray.Add("transaction.reference", guid);

            // Tax is added only when positive, so a zero or negative tax total sends no
            // tax.amount.1 key; it uses the same two-decimal invariant formatting as order.amount.
            if (orderTaxTotal > decimal.Zero)
                requestArray.Add("tax.amount.1", orderTaxTotal.ToString("0.00", CultureInfo.InvariantCulture));

            // Shipping fields come after the tax key; the order of keys in the collection is the
            // order of fields in the POST body.
            if (shippingAddress != null)
                await PrepareShippingAddressAsync(shippingAddress, requestArray);

            #endregion

            #endregion

            // Endpoint and credentials travel with the request, so ExecuteMethodAsync needs no
            // settings of its own; UseSandbox is read only there.
            return new MasterCardRequest
            {
                ApiEndpoint = masterCardHostedCheckoutSettings.ApiEndpoint,
                MerchantId = masterCardHostedCheckoutSettings.MerchantId,
                Password = masterCardHostedCheckoutSettings.Password,
                UseSandbox = masterCardHostedCheckoutSettings.UseSandbox,

                //Request into the object                
                RequestValueCollection = requestArray
            };
        }

        /// <summary>
        /// Post MasterCardRequest object to MasterCardHostedCheckout create checkout session API
        /// </summary>
        /// <param name="masterCardRequest">MasterCardRequest object</param>
        /// <param name="saveToLog">Value indicating whether to save log or not</param>
        /// <returns><see cref="MasterCardResponse"/> object</returns>
        public static async Task<MasterCardResponse> ExecuteMethodAsync(MasterCardRequest masterCardRequest, bool saveToLog = false)
        {
            //Now populate the object to send
            MasterCardResponse result;

            #region Initialize the request and response objects

            #region Creating Response Array

            // The outgoing collection is attached to the result first, so callers can see what was
            // sent even when the call fails.
            result = new MasterCardResponse
            {
                RequestValueCollection = masterCardRequest.RequestValueCollection
            };

            #endregion

            #region Actually call the webservice

            var merchantId = masterCardRequest.MerchantId;
            // One logger instance serves request, response and error logging for this call.
            var zendatraLogger = new ZENDATRALogger(true);

            #region Replace String with Post Data

            var data = new StringBuilder();
            // The API username is the merchant id prefixed with merchant., e.g. id ABC gives
            // merchant.ABC; the same string is reused for the Basic credentials below.
            var auth = "merchant." + merchantId;
            // The password is URL-encoded for the body only; the Authorization header below uses
            // it unencoded.
            var password = WebUtility.UrlEncode(masterCardRequest.Password);
            data.AppendFormat("{0}={1}", "apiUsername", auth);
            data.AppendFormat("&{0}={1}", "apiPassword", password);
            data.AppendFormat("&{0}={1}", "merchant", merchantId);

            // Each key is appended once. Null, empty or whitespace values are skipped, which is
            // how the unconditional Adds in the address helpers drop missing fields. Keys go in
            // unencoded and values encoded, e.g. city São Paulo becomes
            // billing.address.city=S%C3%A3o+Paulo. Only \n is removed; a \r stays and is encoded.
            foreach (string key in masterCardRequest.RequestValueCollection)
            {
                var temp = masterCardRequest.RequestValueCollection[key];
                if (!string.IsNullOrWhiteSpace(temp))
                {
                    if (temp.Contains("\n"))
                    {
                        temp = temp.Replace("\n", "");
                    }

                    data.Append("&" + key + "=" + WebUtility.UrlEncode(temp));
                }

            }

            var dataToSend = data.ToString();
            #endregion

            #region Log Request

            if (saveToLog)
            {
                // The mask matches the encoded password exactly as written into the body, so the
                // plain value is not logged. The body starts with apiUsername, so apiPassword is
                // always preceded by &.
                var dataToLog = dataToSend.Replace("&apiPassword=" + password, "&apiPassword=*****");
                var logMessage = new StringBuilder();
                logMessage.AppendLine(MasterCardHostedCheckoutDefaults.PluginName + " Ajax Request");
                logMessage.AppendLine(string.Format("Ajax Request Sent: {0}", dataToLog));
                await zendatraLogger.LogMessageAsync(logMessage.ToString());
            }

            #endregion

            string urlEndpoint = masterCardRequest.ApiEndpoint;
            // When UseSandbox is set, the configured ApiEndpoint is ignored and the default
            // endpoint is used. The chosen URL is stored on the result for logging and for
            // callers.
            if (masterCardRequest.UseSandbox)
            {
                urlEndpoint = MasterCardHostedCheckoutDefaults.ApiEndpoint;
            }
            result.UrlEndpoint = urlEndpoint;

            #region Start Connection

            //Simple call using System.Net.WebRequest and System.Net.WebResponse

            var objRequest = (HttpWebRequest)WebRequest.Create(urlEndpoint);

            // The content type matches how the body was serialised above.
            objRequest.Method = "POST";
            objRequest.ContentType = "application/x-www-form-urlencoded";
            // Basic credentials are merchant.<id>:<password> as ASCII bytes in base64, so the
            // password reaches the gateway both here and in the body.
            var authInfo = auth + ":" + masterCardRequest.Password;
            authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes(authInfo));
            objRequest.Headers.Add("Authorization", "Basic " + authInfo);

            #endregion

            try
            {
                // ContentLength must be set before the request stream is opened. It uses the UTF-8
                // byte count, which is larger than the character count when the body holds
                // non-ASCII text.
                var bytes = System.Text.Encoding.UTF8.GetBytes(dataToSend);
                objRequest.ContentLength = bytes.Length;
                using (var stream = objRequest.GetRequestStream())
                {
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }

                #region Handle Successful Response

                // Get Response
                var responseFromServer = "";
                {
                    // GetResponse throws WebException for non-success status codes, which sends
                    // control to the handler below, where the error body is still read.
                    using var response = objRequest.GetResponse() as System.Net.HttpWebResponse;
                    using var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    responseFromServer = await sr.ReadToEndAsync();
                }

                // Log Response
                if (saveToLog)
                {
                    var logMessage = new StringBuilder();
                    logMessage.AppendLine(MasterCardHostedCheckoutDefaults.PluginName + " Ajax Response");
                    logMessage.AppendLine(string.Format("Ajax Endpoint: {0}", result.UrlEndpoint));
                    logMessage.AppendLine(string.Format("Ajax Response Received: {0}", responseFromServer));
                    await zendatraLogger.LogMessageAsync(logMessage.ToString());
                }

                // Parse Response

                //Load the stringbuilder
                var nvcResponse = new NameValueCollection();

                //break the responses into name value pairs
                string[] tokens = responseFromServer.Split('&');

                //break the key value pairs into name value pairs and store them in a name value collection
                foreach (string temp in tokens)
                {
                    // Splitting only at the first = keeps values that themselves contain =. A
                    // token without = is stored with an empty value, and an empty reply yields one
                    // entry whose key and value are both empty. Values are URL-decoded and keys
                    // are not; a repeated key ends up as one comma-joined value.
                    string[] nameValuePair = temp.Split('=', 2);
                    nvcResponse.Add(nameValuePair[0], nameValuePair.Length > 1 ? WebUtility.UrlDecode(nameValuePair[1]) : "");
                }

                result.ResponseValueCollection = nvcResponse;

                #endregion
                #region Return payment parameters
                // Only an exact result of ERROR counts as failure. Any other value, or none, takes
                // the success branch, where missing fields come back null. explanation defaults to
                // empty before newlines are stripped, so a missing explanation gives an empty
                // description rather than an exception.
                if (nvcResponse["result"] == "ERROR")
                {
                    result.ErrorMessage = nvcResponse["error.cause"];
                    result.ErrorDescription = (nvcResponse["explanation"] ?? "").Replace("\n", "");
                }
                else
                {
                    result.SessionId = nvcResponse["session.id"];
                    result.SuccessIndicator = nvcResponse["successIndicator"];
                    result.OrderId = nvcResponse["order.id"];
                    result.OrderAmount = nvcResponse["order.amount"];
                }
                if (saveToLog)
                {
                    // Logs the parsed result through its ToString output.
                    await zendatraLogger.LogMessageAsync(result.ToString());
                }

                #endregion
            }
            catch (WebException webEx)
            {

                #region Handle Error Response

                // Parse Response
                var responseFromServer = MasterCardHostedCheckoutDefaults.NoResponseFromServer;
                try
                {
                    // An HTTP error status carries a response whose body is read as the error
                    // text. Timeouts and connection failures have no response, so only the
                    // WebException status is recorded.
                    if (webEx.Response is HttpWebResponse response)
                    {
                        //Get the response stream
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            responseFromServer = await sr.ReadToEndAsync();
                        }
                    }
                    else
                    {
                        responseFromServer = $"Web Exception Error. Exception Status : {webEx.Status}";
                    }

                    // Log Response
                    if (saveToLog)
                    {
                        var logMessage = new StringBuilder();
                        logMessage.AppendLine(MasterCardHostedCheckoutDefaults.PluginName + " Ajax Response - WEB ERROR RESPONSE");
                        logMessage.AppendLine(string.Format("Ajax Endpoint: {0}", urlEndpoint));
                        logMessage.AppendLine(string.Format("Ajax Response Received: {0}", responseFromServer));
                        await zendatraLogger.LogMessageAsync(logMessage.ToString());
                    }

                    // The error body or status text becomes ErrorDescription; ErrorMessage stays
                    // unset on this path.
                    result.ErrorDescription = responseFromServer;
                }
                catch (Exception ex)
                {
                    // Reached if reading the error body or logging fails. The secondary
                    // exception's message becomes the description, and the log records both
                    // exceptions.
                    result.ErrorDescription = ex.Message;

                    if (saveToLog)
                    {
                        var logMessage = new StringBuilder();
                        logMessage.AppendLine(MasterCardHostedCheckoutDefaults.PluginName + " Ajax Response - WEB and GENERIC ERROR RESPONSE");
                        logMessage.AppendLine(string.Format("Ajax Endpoint: {0}", urlEndpoint));
                        logMessage.AppendLine(string.Format("Ajax Error Received: {0}", webEx.Message));
                        logMessage.AppendLine(string.Format("Ajax Error Received: {0}", ex.Message));
                        logMessage.AppendLine(string.Format("Ajax Error Received: {0}", ex.StackTrace));
                        await zendatraLogger.LogMessageAsync(logMessage.ToString());
                    }
                }

                #endregion
            }
            catch (Exception ex)
            {
                // Any other failure during sending or parsing leaves its message in
                // ErrorDescription, and the partly filled result is still returned.
                result.ErrorDescription = ex.Message;
            }

            #endregion

            #endregion

            return result;
        }

        /// <summary>
        /// Prepare store information
        /// </summary>
        /// <param name="store">Store object</param>
        /// <param name="requestArray">NameValueCollection object to add the store information</param>
        public static void PrepareStoreInformation(Store store, NameValueCollection requestArray)
        {
            #region Store information

            // Store address and phone are optional and are sent only when not blank; the whole
            // CompanyAddress goes into line1.
            if (!string.IsNullOrWhiteSpace(store.CompanyAddress))
                requestArray.Add("interaction.merchant.address.line1", store.CompanyAddress);

            if (!string.IsNullOrWhiteSpace(store.CompanyPhoneNumber))
                requestArray.Add("interaction.merchant.phone", store.CompanyPhoneNumber);

            #endregion
        }

        /// <summary>
        /// Prepare billing address data
        /// </summary>
        /// <param name="address">Address object</param>
        /// <param name="requestArray">NameValueCollection object to add the billing address data</param>
        public static async Task PrepareBillingAddressAsync(Address address, NameValueCollection requestArray)
        {
            #region Billing address

            // These helpers are static, so the Nop services are resolved from the engine container
            // on each call.
            var countryService = EngineContext.Current.Resolve<ICountryService>();
            var stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();

            // City, postcode, street, email and names are added even when null. ExecuteMethodAsync
            // later drops blank values, so such fields are simply left out of the body.
            requestArray.Add("billing.address.city", address.City);

            if (!string.IsNullOrWhiteSpace(address.Company))
                requestArray.Add("billing.address.companyName", address.Company);

            // A country, when one is found, is sent as its three-letter ISO code, e.g. USA rather
            // than US.
            var country = await countryService.GetCountryByAddressAsync(address);
            if (country != null)
                requestArray.Add("billing.address.country", country?.ThreeLetterIsoCode);

            requestArray.Add("billing.address.postcodeZip", address.ZipPostalCode);

            var state = await stateProvinceService.GetStateProvinceByAddressAsync(address);
            if (state != null)
                if (!string.IsNullOrWhiteSpace(state?.Name))
                {
                    var stateName = state?.Name;
                    // State names longer than 20 characters are cut to their first 20; a
                    // 25-character name loses its last 5.
                    if (stateName.Length > 20)
                    {
                        stateName = stateName.Substring(0, 20);
                    }

                    requestArray.Add("billing.address.stateProvince", stateName);
                }

            requestArray.Add("billing.address.street", address.Address1);

            if (!string.IsNullOrWhiteSpace(address.Address2))
                requestArray.Add("billing.address.street2", address.Address2);

            // Contact details from the billing address fill the customer.* fields.
            requestArray.Add("customer.email", address.Email);
            requestArray.Add("customer.firstName", address.FirstName);
            requestArray.Add("customer.lastName", address.LastName);

            if (!string.IsNullOrWhiteSpace(address.PhoneNumber))
                requestArray.Add("customer.phone", address.PhoneNumber);

            #endregion
        }

        /// <summary>
        /// Prepare shipping address data
        /// </summary>
        /// <param name="address">Address object</param>
        /// <param name="requestArray">NameValueCollection object to add the shipping address data</param>
        public static async Task PrepareShippingAddressAsync(Address address, NameValueCollection requestArray)
        {
            #region Shipping address

            // Works like PrepareBillingAddressAsync but writes shipping.* keys, and contact data
            // goes to shipping.contact.* instead of customer.*.
            var countryService = EngineContext.Current.Resolve<ICountryService>();
            var stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();

            requestArray.Add("shipping.address.city", address.City);

            if (!string.IsNullOrWhiteSpace(address.Company))
                requestArray.Add("shipping.address.companyName", address.Company);

            var country = await countryService.GetCountryByAddressAsync(address);
            if (country != null)
                requestArray.Add("shipping.address.country", country?.ThreeLetterIsoCode);

            requestArray.Add("shipping.address.postcodeZip", address.ZipPostalCode);

            var state = await stateProvinceService.GetStateProvinceByAddressAsync(address);
            if (state != null)
                if (!string.IsNullOrWhiteSpace(state?.Name))
                {
                    var stateName = state?.Name;
                    // Same 20-character cut as for the billing state.
                    if (stateName.Length > 20)
                    {
                        stateName = stateName.Substring(0, 20);
                    }

                    requestArray.Add("shipping.address.stateProvince", stateName);
                }

            requestArray.Add("shipping.address.street", address.Address1);

            if (!string.IsNullOrWhiteSpace(address.Address2))
                requestArray.Add("shipping.address.street2", address.Address2);

            // Email and names are added unconditionally and dropped at send time when blank.
            requestArray.Add("shipping.contact.email", address.Email);
            requestArray.Add("shipping.contact.firstName", address.FirstName);
            requestArray.Add("shipping.contact.lastName", address.LastName);

            // The phone key here is shipping.contact.phoneNumber, unlike customer.phone on the
            // billing side.
            if (!string.IsNullOrWhiteSpace(address.PhoneNumber))
                requestArray.Add("shipping.contact.phoneNumber", address.PhoneNumber);

            #endregion
        }

    }
}
