/*
 * Places a paid order through the real checkout path, then posts the admin's capture, refund or
 * void for it. The latest order and its newest note are read back from the database. The gateway's
 * refusals, such as an amount above what is available, appear only in that note while the status
 * stays as it was.
 */
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Xunit;

namespace MasterCardHostedCheckout.Tests;

/// <summary>The admin's capture, refund and void of a paid order through the gateway</summary>
[Collection("host")]
public class OrderTests
{
    private readonly HostFixture _host;

    /// <summary>
    /// There is no reset here because each test resets through PaidOrderAsync.
    /// </summary>
    public OrderTests(HostFixture host) => _host = host;

    private async Task<Order> PaidOrderAsync(TransactMode mode)
    {
        // Resets to the given transaction mode, opens a session, pays and follows the return, so
        // the order is placed after payment.
        await _host.ResetAsync(s => s.TransactMode = mode);
        var page = await _host.Text("/Checkout/PaymentInfo");
        await _host.Get(await _host.PayAtGateway(HostFixture.Session(page)));
        return _host.LastOrder();
    }

    private async Task<Order> AdminAsync(string action, Order order, params (string, string)[] form)
    {
        // The response is ignored, and the outcome is read back from the latest order.
        await _host.Post($"/Admin/Common/{action}/{order.Id}", form);
        return _host.LastOrder();
    }

    private string LastNote(Order order) => _host.Service<IRepository<OrderNote>>().Table.Where(n => n.OrderId == order.Id).OrderBy(n => n.Id).Last().Note;

    [Fact]
    public async Task CaptureOfAnAuthorizedOrderPaysIt_ASecondCaptureIsRefused()
    {
        var order = await AdminAsync("Capture", await PaidOrderAsync(TransactMode.Authorize));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.NotEmpty(order.CaptureTransactionId);
        Assert.NotEqual(order.AuthorizationTransactionId, order.CaptureTransactionId);

        // A second capture finds nothing left to capture, and the gateway's refusal lands in the
        // note.
        order = await AdminAsync("Capture", order);
        Assert.Contains("Error: Amount 1376.10 exceeds 0.00 available", LastNote(order));
    }

    [Fact]
    public async Task RefundPartlyThenTheRest()
    {
        // Refunds of 100 and then 1276.10 add up to the 1376.10 total. The second leaves the order
        // refunded, and a third refund of 1 fails.
        var order = await AdminAsync("Refund", await PaidOrderAsync(TransactMode.AuthorizeAndCapture), ("amount", "100"));
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Equal(100m, order.RefundedAmount);

        order = await AdminAsync("Refund", order, ("amount", "1276.10"));
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);

        order = await AdminAsync("Refund", order, ("amount", "1"));
        Assert.Contains("exceeds 0.00 available", LastNote(order));
    }

    [Fact]
    public async Task WholeRefundRefundsTheOrder()
    {
        // Without an amount, the whole order total is refunded.
        var order = await AdminAsync("Refund", await PaidOrderAsync(TransactMode.AuthorizeAndCapture));
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
        Assert.Equal(order.OrderTotal, order.RefundedAmount);
    }

    [Fact]
    public async Task VoidOfTheAuthorizationVoidsTheOrder_WithoutAuthorizationItIsRefused()
    {
        var order = await AdminAsync("Void", await PaidOrderAsync(TransactMode.Authorize));
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);

        // Authorize-and-capture leaves no authorization id to void, so the gateway rejects the
        // missing target and the order stays paid.
        order = await AdminAsync("Void", await PaidOrderAsync(TransactMode.AuthorizeAndCapture));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Contains("Value for field transaction.targetTransactionId is missing", LastNote(order));
    }
}
