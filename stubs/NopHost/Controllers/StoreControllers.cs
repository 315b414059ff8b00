// Stand-in for nopCommerce 4.70's public store: home page with the currency selector, cart, checkout and its completed page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace NopHost.Controllers;

public class HomeController : Controller
{
    public IActionResult Index() => View();

    [HttpPost]
    public async Task<IActionResult> SetCurrency(int currencyId, [FromServices] IWorkContext workContext, [FromServices] IRepository<Customer> customers, [FromServices] IRepository<Currency> currencies)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        if (await currencies.GetByIdAsync(currencyId) != null)
        {
            customer.CurrencyId = currencyId;
            await customers.UpdateAsync(customer);
        }
        return RedirectToAction("Index");
    }
}

public class ShoppingCartController : Controller
{
    public IActionResult Cart() => View("Cart", false);

    /// <summary>The cart page with the payment method's button, as nopCommerce's one-page cart shows it</summary>
    public IActionResult OpenShoppingCart() => View("Cart", true);

    [HttpPost]
    public async Task<IActionResult> AddProduct(int productId, int quantity, [FromServices] IWorkContext workContext, [FromServices] IStoreContext storeContext, [FromServices] IRepository<Product> products)
    {
        if (await products.GetByIdAsync(productId) != null && quantity > 0)
            await HostApp.AddToCartAsync(HttpContext.RequestServices, (await workContext.GetCurrentCustomerAsync()).Id, (await storeContext.GetCurrentStoreAsync()).Id, productId, quantity);
        return RedirectToAction("Cart");
    }
}

public class CheckoutController : Controller
{
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IPaymentPluginManager _paymentPluginManager;

    public CheckoutController(IWorkContext workContext, IStoreContext storeContext, IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager)
    {
        _workContext = workContext;
        _storeContext = storeContext;
        _genericAttributeService = genericAttributeService;
        _paymentPluginManager = paymentPluginManager;
    }

    private async Task<IPaymentMethod> SelectedMethodAsync() => await _paymentPluginManager.LoadPluginBySystemNameAsync(
        await _genericAttributeService.GetAttributeAsync<string>(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute, (await _storeContext.GetCurrentStoreAsync()).Id) ?? "");

    /// <summary>The payment methods to choose from</summary>
    public IActionResult PaymentMethod() => View();

    [HttpPost]
    public async Task<IActionResult> PaymentMethod(string paymentMethod)
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethod ?? "");
        if (method == null || !_paymentPluginManager.IsPluginActive(method))
            return RedirectToAction("PaymentMethod");
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute,
            method.PluginDescriptor.SystemName, (await _storeContext.GetCurrentStoreAsync()).Id);
        return RedirectToAction(method.SkipPaymentInfo ? "Confirm" : "PaymentInfo");
    }

    /// <summary>The payment info step: the method's public view component</summary>
    public async Task<IActionResult> PaymentInfo()
    {
        var method = await SelectedMethodAsync();
        return method == null ? RedirectToAction("PaymentMethod") : View(method);
    }

    public IActionResult Confirm() => View();

    /// <summary>Places the order, then lets the method post-process the payment (it may redirect)</summary>
    [HttpPost, ActionName("Confirm")]
    public async Task<IActionResult> ConfirmOrder([FromServices] IOrderProcessingService orderProcessingService, [FromServices] IWebHelper webHelper)
    {
        var method = await SelectedMethodAsync();
        if (method == null)
            return RedirectToAction("PaymentMethod");
        // The request carries no payment form data, whereas nopCommerce fills it with the info
        // that the method read and validated when the payment info step was posted; this stub has
        // no such post.
        var result = await orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest
        {
            StoreId = (await _storeContext.GetCurrentStoreAsync()).Id,
            CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id,
            OrderGuid = Guid.NewGuid(),
            PaymentMethodSystemName = method.PluginDescriptor.SystemName
        });
        if (!result.Success)
            return View("Confirm", result.Errors);
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        if (Response.StatusCode == StatusCodes.Status302Found || webHelper.IsPostBeingDone)
            return new EmptyResult();
        return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
    }

    /// <summary>
    /// This stub shows any order whose id is given, whereas nopCommerce redirects to the home page
    /// when the order is missing, deleted or belongs to another customer.
    /// </summary>
    public async Task<IActionResult> Completed(int? orderId, [FromServices] IOrderService orderService) =>
        View(orderId.HasValue ? await orderService.GetOrderByIdAsync(orderId.Value) : null);
}
