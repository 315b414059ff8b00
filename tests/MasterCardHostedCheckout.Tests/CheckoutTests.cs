/*
 * Drives the plugin's storefront and callback endpoints through the shared host over HTTP. It
 * checks the rendered pages, the customer's stored attributes, the gateway request log and the
 * orders that result. The constructor resets before every test, and many tests reset again with a
 * settings change. The usual path is: open the payment info page, pull the session id out of its
 * HTML, post the payer's choice to the fake gateway, then follow the gateway's return URL back
 * into the plugin. Orders, notes and cart lines are then read straight from repositories.
 */
using System.Net;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Xunit;

namespace MasterCardHostedCheckout.Tests;

/// <summary>The payment info, the order before payment, the one-page handler and the gateway's callbacks</summary>
[Collection("host")]
public class CheckoutTests
{
    private readonly HostFixture _host;

    public CheckoutTests(HostFixture host)
    {
        _host = host;
        // Blocks on the reset because a constructor cannot await. It restores default settings,
        // the cart and the log, so tests sharing the host start from the same state.
        _host.ResetAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The first customer in the table is the one ResetAsync resets and fills the cart for.
    /// </summary>
    private async Task<Customer> CustomerAsync() => _host.Service<IRepository<Customer>>().Table.First();

    /// <summary>
    /// Reads a string generic attribute of that customer. It is used to compare the stored session
    /// id and success indicator with what the page shows.
    /// </summary>
    private async Task<string> CustomerAttributeAsync(string key) =>
        await _host.Service<IGenericAttributeService>().GetAttributeAsync<string>(await CustomerAsync(), key);

    [Fact]
    public async Task PaymentInfoOpensACheckoutSessionForTheCartTotal()
    {
        // Debug info makes the plugin write its gateway requests to the log read at the end. The
        // merchant name holds an ampersand to check that it reaches the request form-encoded as
        // %26.
        await _host.ResetAsync(s => { s.showDebugInfo = true; s.MerchantName = "Chez Anna & Co"; });
        var page = await _host.Text("/Checkout/PaymentInfo");
        // The session id is the first "SESSION" plus hex digits in the page, as issued by the
        // gateway.
        var session = HostFixture.Session(page);

        Assert.Contains($"<script src=\"{_host.GatewayUrl}/checkout/version/73/checkout.js\"", page);
        Assert.Contains($"Checkout.configure({{ session: {{ id: '{session}' }} }});", page);
        Assert.Contains("Checkout.showPaymentPage();", page);
        Assert.Contains("1376.10 USD", page);
        // The session in the page must be the one saved on the customer. A success indicator must
        // be saved alongside it, for the completed callback to compare against.
        Assert.Equal(session, await CustomerAttributeAsync(MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID));
        Assert.NotEmpty(await CustomerAttributeAsync(MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR));
        // Fetching the session's pay page from the fake gateway shows that the session really
        // exists there.
        Assert.Contains("Order", await (await _host.Gateway.GetAsync($"/checkout/pay/{session}")).Content.ReadAsStringAsync());
        Assert.Contains("&interaction.merchant.name=Chez+Anna+%26+Co&", File.ReadAllText(_host.LogPath));
    }

    [Fact]
    public async Task PaymentInfoInTheCustomersCurrencyAndInALightbox()
    {
        // Multi-currency plus a switch to currency id 2 opens the session in the customer's
        // currency, and lightbox mode changes the script call.
        await _host.ResetAsync(s => { s.SupportMultiCurrency = true; s.PaymentMode = PaymentMode.Lightbox; });
        await _host.Post("/Home/SetCurrency", ("currencyId", "2"));
        var page = await _host.Text("/Checkout/PaymentInfo");
        Assert.Contains("1238.49 EUR", page);
        Assert.Contains("Checkout.showLightbox();", page);
    }

    [Fact]
    public async Task PaymentInfoBranches_OnePageCartButtonGatewayErrorAndEmptyCart()
    {
        // In one-page mode the payment info page opens no session.
        await _host.ResetAsync(s => s.CreateOrderMode = CreateOrderMode.OnePageCheckout);
        Assert.DoesNotContain("Checkout.configure", await _host.Text("/Checkout/PaymentInfo"));

        await _host.ResetAsync();
        // With default settings the cart page carries a link to the one-page handler but no
        // checkout script.
        var cartPage = await _host.Text("/ShoppingCart/OpenShoppingCart");
        Assert.Contains("<a class=\"button\" href=\"/plugins/mastercardhostedcheckoutpayment/redirectonepagecheckouthandler\">", cartPage);
        Assert.DoesNotContain("Checkout.configure", cartPage);

        // A wrong API password makes the session request fail, so the page shows a warning and no
        // script.
        await _host.ResetAsync(s => s.Password = "wrong");
        var page = await _host.Text("/Checkout/PaymentInfo");
        Assert.Contains("<p class=\"warning\">", page);
        Assert.DoesNotContain("Checkout.configure", page);

        var cart = _host.Service<IRepository<ShoppingCartItem>>();
        foreach (var item in cart.Table.ToList())
            await cart.DeleteAsync(item);
        // With the cart emptied, the page answers 500 and its body is just the plain message.
        var response = await _host.Get("/Checkout/PaymentInfo");
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Your cart is empty", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OrderBeforePaymentRedirectsToTheHandlerWhichOpensASessionForTheOrder()
    {
        // Before-payment mode places the order on confirm and leaves it pending. It then redirects
        // to the handler with the order id and the language.
        await _host.ResetAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        var response = await _host.Post("/Checkout/Confirm");
        var order = _host.LastOrder();
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal($"/plugins/mastercardhostedcheckoutpayment/redirecthandler/{order.Id}?lang=en", response.Headers.Location.OriginalString);

        //another customer's order is not opened, and that customer's session is left as it was
        var orders = _host.Service<IRepository<Order>>();
        // Moving the order to a new customer shows that the handler opens only the requesting
        // customer's orders. The page says "not found", and no session is stored on that other
        // customer.
        var other = new Customer { Email = "other@example.com" };
        await _host.Service<IRepository<Customer>>().InsertAsync(other);
        var owner = order.CustomerId;
        order.CustomerId = other.Id;
        await orders.UpdateAsync(order);
        Assert.Contains($"<p class=\"warning\">The order {order.Id} was not found</p>", await _host.Text(response.Headers.Location.OriginalString));
        Assert.Null(await _host.Service<IGenericAttributeService>().GetAttributeAsync<string>(other, MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID));
        // The owner is restored before the real visit, so the rest of the test sees the order as
        // placed.
        order.CustomerId = owner;
        await orders.UpdateAsync(order);

        var page = await _host.Text(response.Headers.Location.OriginalString);
        Assert.Contains("1376.10 USD", page);
        Assert.Contains("mastercardHostedCheckoutOpen();", page);

        // Paying and following the return completes this existing order instead of placing a new
        // one. The redirect goes to its completed page, and it becomes paid.
        var completed = await _host.Get(await _host.PayAtGateway(HostFixture.Session(page)));
        Assert.Equal($"/checkout/completed/{order.Id}", completed.Headers.Location.OriginalString);
        Assert.Equal(PaymentStatus.Paid, _host.LastOrder().PaymentStatus);

        // An id with no order behind it gives the same not-found warning.
        Assert.Contains("<p class=\"warning\">The order 9999 was not found</p>", await _host.Text("/plugins/mastercardhostedcheckoutpayment/redirecthandler/9999"));
    }

    [Fact]
    public async Task OnePageCheckoutHandlerOpensASessionForTheCart()
    {
        // The handler opens a session for the cart total and stores it on the customer, as the
        // payment info page does.
        var page = await _host.Text("/plugins/mastercardhostedcheckoutpayment/redirectonepagecheckouthandler");
        Assert.Contains("1376.10 USD", page);
        Assert.Equal(HostFixture.Session(page), await CustomerAttributeAsync(MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SESSIONID));
    }

    [Fact]
    public async Task PaymentCompletedPlacesThePaidOrderWithTheGatewaysGuid()
    {
        var page = await _host.Text("/Checkout/PaymentInfo");
        // In the default after-payment mode, the order is placed only when the return is followed.
        var response = await _host.Get(await _host.PayAtGateway(HostFixture.Session(page)));

        var order = _host.LastOrder();
        Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location.OriginalString);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(1376.10m, order.OrderTotal);
        // Authorize-and-capture stores the gateway's transaction id as the capture id and leaves
        // the authorization id null. An order note records the same id.
        Assert.NotEmpty(order.CaptureTransactionId);
        Assert.Null(order.AuthorizationTransactionId);
        Assert.Contains(_host.Service<IRepository<OrderNote>>().Table, n => n.OrderId == order.Id && n.Note.Contains($"-- TransactionId : {order.CaptureTransactionId}"));
        // Placing the order empties the cart, and the completed page shows the new order id.
        Assert.Empty(_host.Service<IRepository<ShoppingCartItem>>().Table);
        Assert.Contains($"<span id=\"order-id\">{order.Id}</span>", await _host.Text(response.Headers.Location.OriginalString));
    }

    [Fact]
    public async Task PaymentCompletedInAuthorizeModeInTheCustomersCurrency()
    {
        // Authorize mode stores the gateway id as the authorization id, and the order keeps the
        // customer's currency code.
        await _host.ResetAsync(s => { s.TransactMode = TransactMode.Authorize; s.SupportMultiCurrency = true; });
        await _host.Post("/Home/SetCurrency", ("currencyId", "2"));
        var page = await _host.Text("/Checkout/PaymentInfo");
        await _host.Get(await _host.PayAtGateway(HostFixture.Session(page)));

        var order = _host.LastOrder();
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Equal("EUR", order.CustomerCurrencyCode);
        Assert.NotEmpty(order.AuthorizationTransactionId);
    }

    /// <summary>
    /// Both no query at all and an indicator unlike the stored one are refused with their own
    /// warning. No order is placed, which is checked by counting orders before and after.
    /// </summary>
    [Theory]
    [InlineData("", "The payment result indicator is missing")]
    [InlineData("?resultIndicator=wrong&checkoutResultIndicator=SUCCESS", "The payment result indicator does not match the checkout session")]
    public async Task PaymentCompletedWithAMissingOrWrongIndicatorShowsTheError(string query, string warning)
    {
        // Opening the page first stores a session and an indicator, so the wrong case is compared
        // against a real stored value.
        await _host.Text("/Checkout/PaymentInfo");
        var count = _host.Service<IRepository<Order>>().Table.Count();
        Assert.Contains($"<p class=\"warning\">{warning}</p>", await _host.Text("/plugins/mastercardhostedcheckoutpayment/completedcallbackhandler" + query));
        Assert.Equal(count, _host.Service<IRepository<Order>>().Table.Count());
    }

    [Fact]
    public async Task PaymentCompletedWithoutAPaymentAtTheGatewayShowsItsError()
    {
        var page = await _host.Text("/Checkout/PaymentInfo");
        var indicator = await CustomerAttributeAsync(MasterCardHostedCheckoutDefaults.MASTERCARDHOSTEDCHECKOUT_SUCCESSINDICATOR);
        // The right indicator with no payment at the gateway passes the indicator check but fails
        // the gateway lookup. The gateway's message is shown after the prefix.
        var text = await _host.Text($"/plugins/mastercardhostedcheckoutpayment/completedcallbackhandler?resultIndicator={indicator}&checkoutResultIndicator=SUCCESS");
        Assert.Contains("The payment could not be verified at the gateway: Order", text);
        Assert.Contains("has no payment", text);
    }

    [Fact]
    public async Task PaymentCompletedForAnotherAmountLeavesTheOrderUnpaid()
    {
        var page = await _host.Text("/Checkout/PaymentInfo");
        var back = await _host.PayAtGateway(HostFixture.Session(page));
        // Adding a product after paying changes the cart total, so the return finds that the paid
        // amount no longer matches. The message quotes the paid amount, and the last order stays
        // pending.
        await _host.Post("/ShoppingCart/AddProduct", ("productId", "2"), ("quantity", "1"));

        var text = await _host.Text(back);
        Assert.Contains("The paid amount does not match the order total", text);
        Assert.Contains("1376.10 was paid", text);
        Assert.Equal(PaymentStatus.Pending, _host.LastOrder().PaymentStatus);
    }

    [Fact]
    public async Task PaymentCancelledGoesBackToTheCart()
    {
        var page = await _host.Text("/Checkout/PaymentInfo");
        // The cancel action yields a return URL that redirects to the cart.
        var back = await _host.PayAtGateway(HostFixture.Session(page), "cancel");
        Assert.Equal("/ShoppingCart/Cart", (await _host.Get(back)).Headers.Location.OriginalString);

        // The same return URL still leads to the cart after switching to before-payment mode.
        await _host.ResetAsync(s => s.CreateOrderMode = CreateOrderMode.BeforePayment);
        Assert.Equal("/ShoppingCart/Cart", (await _host.Get(back)).Headers.Location.OriginalString);
    }

    [Fact]
    public async Task PaymentErrorShowsTheGatewaysErrorAndCause()
    {
        // The error handler reads the error text under the query key named by PluginLog.Error and
        // the cause under Cause, and joins them into one warning. With neither present it shows a
        // general message.
        var query = $"?{Uri.EscapeDataString(PluginLog.Error)}={Uri.EscapeDataString("Session not found")}&Cause=INVALID_REQUEST";
        Assert.Contains("<p class=\"warning\"> Session not found / Error Cause: INVALID_REQUEST</p>", await _host.Text("/plugins/mastercardhostedcheckoutpayment/errorcallbackhandler" + query));
        Assert.Contains("<p class=\"warning\">The payment gateway reported an error</p>", await _host.Text("/plugins/mastercardhostedcheckoutpayment/errorcallbackhandler"));
    }

    [Fact]
    public async Task WebhookIsLoggedAndAnsweredWithTheErrorView_RefusedWhenTheMethodIsNotActive()
    {
        // A posted body is answered with 200 and the error view, and debug logging records the
        // body.
        await _host.ResetAsync(s => s.showDebugInfo = true);
        var response = await _host.Client.PostAsync("/plugins/mastercardhostedcheckoutpayment/webhookeventshandler", new StringContent("{\"event\":\"PAID\"}"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("mastercard-hosted-checkout-error", await response.Content.ReadAsStringAsync());
        Assert.Contains("Body {\"event\":\"PAID\"}", File.ReadAllText(_host.LogPath));

        // With the active payment methods cleared, the handler refuses with a 500 and fixed text.
        // The finally block re-adds the plugin, so later tests on the shared host still find it
        // active.
        var settingService = _host.Service<ISettingService>();
        var payment = await settingService.LoadSettingAsync<PaymentSettings>();
        payment.ActivePaymentMethodSystemNames.Clear();
        await settingService.SaveSettingAsync(payment);
        try
        {
            var refused = await _host.Get("/plugins/mastercardhostedcheckoutpayment/webhookeventshandler");
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Equal("Error: {0} - WebhookEventsHandler", await refused.Content.ReadAsStringAsync());
        }
        finally
        {
            payment.ActivePaymentMethodSystemNames.Add(PluginLog.SystemName);
            await settingService.SaveSettingAsync(payment);
        }
    }
}
