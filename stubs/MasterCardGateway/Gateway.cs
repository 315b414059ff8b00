// Stand-in for MasterCard's gateway: the NVP API (/api/nvp/version/{n}) with checkout sessions, orders and their
// transactions kept in memory, checkout.js and a hosted payment page. Written from the plugin's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MasterCardGateway
{
    public class GatewayTransaction
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public decimal Amount { get; set; }
        public string TargetId { get; set; }
        public bool Voided { get; set; }
    }

    public class GatewayOrder
    {
        public string Id { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string Reference { get; set; }
        public string Operation { get; set; }
        public string ReturnUrl { get; set; }
        public string CancelUrl { get; set; }
        public string SessionId { get; set; }
        public string SuccessIndicator { get; set; }
        public List<GatewayTransaction> Transactions { get; } = new();

        public decimal Total(string type) => Transactions.Where(t => t.Type == type && !t.Voided).Sum(t => t.Amount);
    }

    /// <summary>Thrown for a request the gateway refuses: answered as result=ERROR</summary>
    public class GatewayError : Exception
    {
        public GatewayError(string cause, string explanation) : base(explanation) => Cause = cause;

        public string Cause { get; }
    }

    public class Gateway
    {
        private readonly string _merchantId;
        private readonly string _password;
        /// <summary>
        /// Orders, their sessions and their transactions live only in this dictionary and are lost
        /// when the process stops, whereas the real gateway keeps them on its own servers.
        /// </summary>
        private readonly ConcurrentDictionary<string, GatewayOrder> _orders = new();

        public Gateway(string merchantId, string password)
        {
            _merchantId = merchantId;
            _password = password;
        }

        private static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        private static string Required(IDictionary<string, string> request, string name) =>
            request.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : throw new GatewayError("INVALID_REQUEST", $"Value for field {name} is missing");

        private static decimal Amount(string text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0 ? amount : throw new GatewayError("INVALID_REQUEST", $"Invalid amount {text}");

        public GatewayOrder FindSession(string sessionId) => _orders.Values.FirstOrDefault(o => o.SessionId == sessionId);

        private GatewayOrder FindOrder(string id) =>
            _orders.TryGetValue(id, out var order) ? order : FindSession(id) ?? throw new GatewayError("INVALID_REQUEST", $"Order {id} not found");

        private static GatewayTransaction Payment(GatewayOrder order) =>
            order.Transactions.FirstOrDefault(t => t.Type is "AUTHORIZATION" or "PAYMENT") ?? throw new GatewayError("INVALID_REQUEST", $"Order {order.Id} has no payment");

        /// <summary>Carries out one NVP request and gives back the answer's fields</summary>
        public IDictionary<string, string> Execute(IDictionary<string, string> request)
        {
            var answer = new Dictionary<string, string> { ["merchant"] = _merchantId };
            try
            {
                if (Required(request, "apiUsername") != "merchant." + _merchantId || Required(request, "merchant") != _merchantId || Required(request, "apiPassword") != _password)
                    throw new GatewayError("INVALID_REQUEST", "Invalid credentials");
                lock (_orders)
                    Operate(Required(request, "apiOperation"), request, answer);
                answer["result"] = "SUCCESS";
            }
            catch (GatewayError error)
            {
                answer["result"] = "ERROR";
                answer["error.cause"] = error.Cause;
                answer["explanation"] = error.Message;
            }
            return answer;
        }

        private void Operate(string operation, IDictionary<string, string> request, IDictionary<string, string> answer)
        {
            switch (operation)
            {
                case "CREATE_CHECKOUT_SESSION":
                    var id = Required(request, "order.id");
                    if (_orders.TryGetValue(id, out var paid) && paid.Transactions.Any())
                        throw new GatewayError("INVALID_REQUEST", $"Order {id} is already paid");
                    var created = new GatewayOrder
                    {
                        Id = id,
                        Amount = Amount(Required(request, "order.amount")),
                        Currency = Required(request, "order.currency"),
                        Reference = request.TryGetValue("order.reference", out var reference) ? reference : null,
                        Operation = Required(request, "interaction.operation"),
                        ReturnUrl = Required(request, "interaction.returnUrl"),
                        CancelUrl = request.TryGetValue("interaction.cancelUrl", out var cancelUrl) ? cancelUrl : null,
                        SessionId = "SESSION" + NewId(12),
                        SuccessIndicator = NewId(8)
                    };
                    _orders[id] = created;
                    answer["session.id"] = created.SessionId;
                    answer["session.updateStatus"] = "SUCCESS";
                    answer["successIndicator"] = created.SuccessIndicator;
                    return;
                case "RETRIEVE_ORDER":
                    var order = FindOrder(Required(request, "order.id"));
                    answer["order.id"] = order.Id;
                    answer["order.amount"] = Money(order.Amount);
                    answer["order.currency"] = order.Currency;
                    answer["order.totalAuthorizedAmount"] = Money(order.Total("AUTHORIZATION") + order.Total("PAYMENT"));
                    answer["order.totalCapturedAmount"] = Money(order.Total("CAPTURE") + order.Total("PAYMENT"));
                    answer["order.totalRefundedAmount"] = Money(order.Total("REFUND"));
                    return;
                case "RETRIEVE_TRANSACTION":
                    // This stub ignores any transaction.id and answers with the order's first
                    // authorization or payment, whereas the real gateway returns the transaction
                    // named by order.id and transaction.id.
                    order = FindOrder(request.TryGetValue("transaction.acquirer.transactionId", out var orderId) ? orderId : Required(request, "order.id"));
                    var payment = Payment(order);
                    answer["order.id"] = order.Id;
                    answer["transaction.id"] = payment.Id;
                    answer["transaction.type"] = payment.Type;
                    answer["transaction.amount"] = Money(payment.Amount);
                    answer["transaction.currency"] = order.Currency;
                    return;
                case "CAPTURE":
                case "REFUND":
                    order = FindOrder(Required(request, "order.id"));
                    var amount = Amount(Required(request, "amount"));
                    if (Required(request, "currency") != order.Currency)
                        throw new GatewayError("INVALID_REQUEST", $"Currency must be {order.Currency}");
                    var available = operation == "CAPTURE"
                        ? order.Total("AUTHORIZATION") - order.Total("CAPTURE")
                        : order.Total("CAPTURE") + order.Total("PAYMENT") - order.Total("REFUND");
                    if (amount > available)
                        throw new GatewayError("INVALID_REQUEST", $"Amount {Money(amount)} exceeds {Money(available)} available");
                    //a refund may name the capture or payment it refunds
                    request.TryGetValue("transaction.targetTransactionId", out var refunded);
                    if (refunded != null && !order.Transactions.Any(t => t.Id == refunded && t.Type is "CAPTURE" or "PAYMENT"))
                        throw new GatewayError("INVALID_REQUEST", $"Transaction {refunded} not found");
                    AddTransaction(order, operation, amount, Required(request, "transaction.id"), refunded, answer);
                    return;
                case "VOID":
                    order = FindOrder(Required(request, "order.id"));
                    var targetId = Required(request, "transaction.targetTransactionId");
                    var target = order.Transactions.FirstOrDefault(t => t.Id == targetId && !t.Voided)
                        ?? throw new GatewayError("INVALID_REQUEST", $"Transaction {targetId} not found");
                    if (target.Type != "AUTHORIZATION" || order.Total("CAPTURE") > 0)
                        throw new GatewayError("INVALID_REQUEST", $"Transaction {target.Id} can not be voided");
                    target.Voided = true;
                    AddTransaction(order, "VOID_AUTHORIZATION", target.Amount, Required(request, "transaction.id"), target.Id, answer);
                    return;
                default:
                    throw new GatewayError("INVALID_REQUEST", $"Unsupported apiOperation {operation}");
            }
        }

        private static void AddTransaction(GatewayOrder order, string type, decimal amount, string id, string targetId, IDictionary<string, string> answer)
        {
            if (order.Transactions.Any(t => t.Id == id))
                throw new GatewayError("INVALID_REQUEST", $"Transaction {id} already exists");
            order.Transactions.Add(new GatewayTransaction { Id = id, Type = type, Amount = amount, TargetId = targetId });
            answer["order.id"] = order.Id;
            answer["transaction.id"] = id;
            answer["transaction.type"] = type;
            answer["transaction.amount"] = Money(amount);
            answer["transaction.currency"] = order.Currency;
        }

        /// <summary>The payer paid on the hosted page: an authorization or a payment, by the session's interaction.operation</summary>
        public string Pay(GatewayOrder order)
        {
            lock (_orders)
            {
                if (!order.Transactions.Any())
                    order.Transactions.Add(new GatewayTransaction { Id = NewId(8), Type = order.Operation == "AUTHORIZE" ? "AUTHORIZATION" : "PAYMENT", Amount = order.Amount });
            }
            return order.ReturnUrl + (order.ReturnUrl.Contains('?') ? "&" : "?") + $"resultIndicator={order.SuccessIndicator}&checkoutResultIndicator=SUCCESS";
        }

        /// <summary>Builds the gateway's web application on the given URL</summary>
        public static WebApplication Build(string url, string merchantId, string password)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var gateway = new Gateway(merchantId, password);

            app.MapPost("/api/nvp/version/{version}", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                var answer = gateway.Execute(form.ToDictionary(f => f.Key, f => f.Value.ToString()));
                return Results.Text(string.Join("&", answer.Select(a => a.Key + "=" + WebUtility.UrlEncode(a.Value))));
            });

            app.MapGet("/checkout/version/{version}/checkout.js", (HttpContext context) =>
                Results.Text(CheckoutScript.Replace("GATEWAY", $"{context.Request.Scheme}://{context.Request.Host}"), "application/javascript"));

            app.MapGet("/checkout/session/{sessionId}", (string sessionId, HttpContext context) =>
            {
                context.Response.Headers.AccessControlAllowOrigin = "*";
                return gateway.FindSession(sessionId) is GatewayOrder order
                    ? Results.Json(new { valid = true, order.Amount, order.Currency })
                    : Results.Json(new { cause = "INVALID_REQUEST", explanation = $"Session {sessionId} not found" }, statusCode: 404);
            });

            // The page shows only Pay and Cancel buttons with no card fields, unlike the real
            // hosted payment page, which collects the payer's card details.
            app.MapGet("/checkout/pay/{sessionId}", (string sessionId) => gateway.FindSession(sessionId) is GatewayOrder order
                ? Results.Content($"<html><body><h1>MasterCard Hosted Checkout (stand-in)</h1><p>Order {WebUtility.HtmlEncode(order.Id)}: {Money(order.Amount)} {order.Currency}</p>" +
                    $"<form method=\"post\" target=\"_top\"><button name=\"action\" value=\"pay\">Pay</button> <button name=\"action\" value=\"cancel\">Cancel</button></form></body></html>", "text/html")
                : Results.NotFound($"Session {sessionId} not found"));

            app.MapPost("/checkout/pay/{sessionId}", async (string sessionId, HttpContext context) =>
            {
                if (gateway.FindSession(sessionId) is not GatewayOrder order)
                    return Results.NotFound($"Session {sessionId} not found");
                var form = await context.Request.ReadFormAsync();
                return Results.Redirect(form["action"] == "cancel" ? order.CancelUrl ?? order.ReturnUrl : gateway.Pay(order));
            });

            return app;
        }

        /// <summary>
        /// Only data-error is called back here; on Pay or Cancel the page posts with target _top
        /// and the browser follows the redirect, whereas the real checkout.js can also call
        /// data-complete and data-cancel.
        /// </summary>
        private const string CheckoutScript = @"(function () {
  var script = document.currentScript, config = {};
  function callback(name, argument) {
    var value = script.getAttribute(name);
    if (!value) return;
    if (typeof window[value] === 'function') window[value](argument); else window.location.href = value;
  }
  function open(lightbox) {
    var id = config.session && config.session.id;
    fetch('GATEWAY/checkout/session/' + encodeURIComponent(id)).then(function (response) {
      if (!response.ok) return response.json().then(function (error) { callback('data-error', error); });
      var page = 'GATEWAY/checkout/pay/' + encodeURIComponent(id);
      if (!lightbox) { window.location.href = page; return; }
      var frame = document.createElement('iframe');
      frame.src = page;
      frame.style.cssText = 'position:fixed;top:5%;left:10%;width:80%;height:90%;background:#fff;border:1px solid #888;z-index:1000';
      document.body.appendChild(frame);
    }, function (error) { callback('data-error', { cause: 'SERVER_FAILED', explanation: String(error) }); });
  }
  window.Checkout = {
    configure: function (c) { config = c || {}; },
    showPaymentPage: function () { open(false); },
    showLightbox: function () { open(true); }
  };
})();";
    }
}
