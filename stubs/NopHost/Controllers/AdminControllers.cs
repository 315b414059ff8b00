// Stand-in for nopCommerce 4.70's admin area: store scope, plugin install/uninstall, system warnings, and orders with
// capture, refund and void applied as nopCommerce applies the payment method's results.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Controllers;

[Area("Admin")]
public class CommonController : Controller
{
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly INotificationService _notificationService;
    private readonly IRepository<Order> _orders;
    private readonly IRepository<OrderNote> _orderNotes;

    public CommonController(IPaymentPluginManager paymentPluginManager, INotificationService notificationService, IRepository<Order> orders, IRepository<OrderNote> orderNotes)
    {
        _paymentPluginManager = paymentPluginManager;
        _notificationService = notificationService;
        _orders = orders;
        _orderNotes = orderNotes;
    }

    public IActionResult Index() => View();

    [HttpPost]
    public async Task<IActionResult> SetStoreScope(int storeId, [FromServices] IWorkContext workContext, [FromServices] IGenericAttributeService genericAttributeService)
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeId);
        return RedirectToAction("Index");
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName, bool uninstall)
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName ?? "");
        if (method != null)
        {
            // This stub installs or uninstalls the payment plugin at once, whereas nopCommerce's
            // admin marks a plugin for installation or removal and applies the change on restart.
            await (uninstall ? method.UninstallAsync() : method.InstallAsync());
            _notificationService.SuccessNotification(uninstall ? "The plugin has been uninstalled" : "The plugin has been installed");
        }
        return RedirectToAction("Index");
    }

    /// <summary>Publishes SystemWarningCreatedEvent to the consumers and lists the warnings</summary>
    public async Task<IActionResult> Warnings()
    {
        var warnings = new SystemWarningCreatedEvent();
        foreach (var consumer in HttpContext.RequestServices.GetServices<IConsumer<SystemWarningCreatedEvent>>())
            await consumer.HandleEventAsync(warnings);
        return View(warnings.SystemWarnings);
    }

    public IActionResult Orders() => View(_orders.Table.OrderByDescending(o => o.Id).ToList());

    /// <summary>
    /// This stub calls the payment method with no prior CanCapture, CanRefund or CanVoid check and
    /// writes no order note on success, whereas nopCommerce's order processing service checks first
    /// and notes each success.
    /// </summary>
    private async Task<IActionResult> ApplyAsync(int id, Func<Order, IPaymentMethod, Task<PaymentResult>> action)
    {
        var order = await _orders.GetByIdAsync(id);
        var method = order == null ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (method != null)
        {
            var result = await action(order, method);
            foreach (var error in result.Errors)
            {
                _notificationService.ErrorNotification(error);
                await _orderNotes.InsertAsync(new OrderNote { OrderId = order.Id, Note = $"Unable to process the payment. Error: {error}", CreatedOnUtc = DateTime.UtcNow });
            }
            await _orders.UpdateAsync(order);
        }
        return RedirectToAction("Orders");
    }

    [HttpPost]
    public Task<IActionResult> Capture(int id) => ApplyAsync(id, async (order, method) =>
    {
        var result = await method.CaptureAsync(new CapturePaymentRequest { Order = order });
        if (result.Success)
        {
            order.CaptureTransactionId = result.CaptureTransactionId;
            order.PaymentStatus = result.NewPaymentStatus;
            if (order.PaymentStatus == PaymentStatus.Paid)
                order.PaidDateUtc = DateTime.UtcNow;
        }
        return result;
    });

    [HttpPost]
    public Task<IActionResult> Refund(int id, decimal? amount) => ApplyAsync(id, async (order, method) =>
    {
        var toRefund = amount ?? order.OrderTotal - order.RefundedAmount;
        var result = await method.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = toRefund, IsPartialRefund = amount.HasValue });
        if (result.Success)
        {
            order.RefundedAmount += toRefund;
            order.PaymentStatus = result.NewPaymentStatus;
        }
        return result;
    });

    [HttpPost]
    public Task<IActionResult> Void(int id) => ApplyAsync(id, async (order, method) =>
    {
        var result = await method.VoidAsync(new VoidPaymentRequest { Order = order });
        if (result.Success)
            order.PaymentStatus = result.NewPaymentStatus;
        return result;
    });
}
