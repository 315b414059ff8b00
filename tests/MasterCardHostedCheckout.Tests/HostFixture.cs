/*
 * Starts a fake gateway and the shop host in-process once per test collection, each on its own
 * loopback port. Both get the same command-line style arguments: gateway URL, merchant, password,
 * encryption key and tax rate. Tests reach them through HttpClients that never follow redirects,
 * so each Location header can be read. The shop client keeps cookies, so successive requests carry
 * the same session. ResetAsync returns settings, the first customer and the cart to a known state.
 * Parallel runs are off for the whole assembly because all tests share this host and its data.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterCardHostedCheckout.Tests;

/// <summary>The host with the gateway, started once as README's command starts them, on free ports of this machine</summary>
public class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// The plain password is passed to the host, and ResetAsync stores it encrypted in the
    /// settings.
    /// </summary>
    public const string Password = "test+password";
    private WebApplication _gateway;
    public WebApplication Host { get; private set; }
    public string Url { get; private set; }
    public string GatewayUrl { get; private set; }
    public HttpClient Client { get; private set; }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped right away,
        // so an app can bind that port next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        Url = $"http://{IPAddress.Loopback}:{FreePort()}";
        GatewayUrl = $"http://{IPAddress.Loopback}:{FreePort()}";
        // The gateway and the host are built from this same argument list, so the host's gateway
        // settings point at the fake gateway.
        string[] args = { "--urls", Url, "--Gateway:Url", GatewayUrl, "--Gateway:MerchantId", "TESTMERCHANT", "--Gateway:Password", Password, "--EncryptionKey", "test key", "--TaxRate", "0.1" };
        _gateway = NopHost.HostApp.BuildGateway(args);
        await _gateway.StartAsync();
        Host = NopHost.HostApp.Build(args);
        await NopHost.HostApp.InitializeAsync(Host);
        await Host.StartAsync();
        // Redirects are not followed, so tests see each Location. The cookie container keeps
        // cookies between calls.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
        Gateway = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(GatewayUrl) };
    }

    public HttpClient Gateway { get; private set; }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        await _gateway.StopAsync();
    }

    /// <summary>
    /// Resolves from a fresh scope on each call, so scoped services such as repositories can be
    /// used outside a request.
    /// </summary>
    public T Service<T>() => Host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// The diagnostic log lives beside the test binaries. Tests read it for gateway requests and
    /// webhook bodies, and ResetAsync deletes it.
    /// </summary>
    public string LogPath => Path.Combine(AppContext.BaseDirectory, "MasterCardHostedCheckout_Diagnostic.log");

    /// <summary>Back to the settings the host starts with, a cart of two products, no selected currency or store scope</summary>
    public async Task ResetAsync(Action<MasterCardHostedCheckoutSettings> change = null)
    {
        var settingService = Service<ISettingService>();
        var settings = await settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>();
        // Points the plugin at the fake gateway's API under the same version number as the
        // checkout script URL.
        settings.ApiEndpoint = GatewayUrl + "/api/nvp/version/73";
        settings.MerchantId = "TESTMERCHANT";
        settings.Password = Service<IEncryptionService>().EncryptText(Password);
        settings.CreateOrderMode = CreateOrderMode.AfterPayment;
        settings.TransactMode = TransactMode.AuthorizeAndCapture;
        settings.PaymentMode = PaymentMode.Redirect;
        // The chained assignment sets all four booleans to false.
        settings.UseSandbox = settings.SupportMultiCurrency = settings.AdditionalFeePercentage = settings.showDebugInfo = false;
        settings.AdditionalFee = 0;
        // The caller's change is applied after the defaults, so it overrides them, and both are
        // saved together.
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);

        var customers = Service<IRepository<Customer>>();
        var customer = customers.Table.First();
        // Clearing the currency and the store scope undoes a SetCurrency or scope choice from an
        // earlier test.
        customer.CurrencyId = null;
        await customers.UpdateAsync(customer);
        await Service<IGenericAttributeService>().SaveAttributeAsync(customer, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, 0);
        var cart = Service<IRepository<ShoppingCartItem>>();
        foreach (var item in cart.Table.ToList())
            await cart.DeleteAsync(item);
        // The cart is emptied and two lines are added again for that customer through the host's
        // helper.
        var services = Host.Services.CreateScope().ServiceProvider;
        await NopHost.HostApp.AddToCartAsync(services, customer.Id, 1, 1, 1);
        await NopHost.HostApp.AddToCartAsync(services, customer.Id, 1, 2, 2);
        // Selects this plugin as the payment method through the shop's form, so the checkout pages
        // use it.
        await Post("/Checkout/PaymentMethod", ("paymentMethod", PluginLog.SystemName));
        // Deleting the log means each test asserts only on what it caused itself.
        File.Delete(LogPath);
    }

    public Task<HttpResponseMessage> Get(string url) => Client.GetAsync(url);

    public async Task<string> Text(string url)
    {
        var response = await Client.GetAsync(url);
        // The HTML is decoded, so tests can match text containing ampersands or quotes literally.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    public Task<HttpResponseMessage> Post(string url, params (string name, string value)[] form) =>
        Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.name, f.value))));

    /// <summary>
    /// Returns an empty string when the page holds no session id.
    /// </summary>
    public static string Session(string page) => Regex.Match(page, "SESSION[0-9a-f]+").Value;

    /// <summary>The payer's choice on the gateway's hosted page: where the gateway sends the browser back</summary>
    public async Task<string> PayAtGateway(string session, string action = "pay")
    {
        // Posts the chosen action to the fake gateway's hosted page and returns the redirect
        // Location, for the caller to follow back into the plugin.
        var response = await Gateway.PostAsync($"/checkout/pay/{session}", new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = action }));
        return response.Headers.Location.ToString();
    }

    /// <summary>
    /// The order with the highest id, or null when there are none.
    /// </summary>
    public Order LastOrder() => Service<IRepository<Order>>().Table.OrderBy(o => o.Id).LastOrDefault();
}

/// <summary>
/// Binds the fixture to the "host" collection, so every class marked with it shares one instance.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
