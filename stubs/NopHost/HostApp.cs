// Stand-in for nopCommerce 4.70: registers the stand-in services, loads the plugin as nopCommerce does (descriptor
// from plugin.json, its route providers, payment methods, consumers and settings), seeds a store and installs the plugin.
using System.Reflection;
using System.Text.Json;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

namespace NopHost;

public static class HostApp
{
    /// <summary>Starts nothing when no gateway URL is set</summary>
    public static WebApplication BuildGateway(string[] args)
    {
        var config = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), true).AddCommandLine(args).Build();
        return string.IsNullOrEmpty(config["Gateway:Url"]) ? null
            : MasterCardGateway.Gateway.Build(config["Gateway:Url"], config["Gateway:MerchantId"], config["Gateway:Password"]);
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var services = builder.Services;

        //the plugins, as nopCommerce finds them: Plugins/*/plugin.json and the assembly it names
        var plugins = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories)
            .Select(path => JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(path)))
            .Select(descriptor => (descriptor, assembly: Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName))))
            .ToList();

        var mvc = services.AddControllersWithViews().AddApplicationPart(typeof(HostApp).Assembly);
        foreach (var (_, assembly) in plugins)
            mvc.AddApplicationPart(assembly);
        services.AddHttpContextAccessor();
        services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
        services.AddDistributedMemoryCache();
        services.AddSession();
        services.AddHttpClient();

        //the stand-in services and their in-memory tables
        services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
        services.AddSingleton<INopFileProvider>(new NopFileProvider(AppContext.BaseDirectory));
        services.AddSingleton<IEncryptionService>(new EncryptionService(builder.Configuration["EncryptionKey"]));
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        var taxRate = builder.Configuration.GetValue<decimal>("TaxRate");
        services.AddScoped<IOrderTotalCalculationService>(sp => ActivatorUtilities.CreateInstance<OrderTotalCalculationService>(sp, taxRate));
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IShippingPluginManager, ShippingPluginManager>();
        services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<INotificationService, NotificationService>();

        //settings: loaded for the current store on each request
        foreach (var type in plugins.Select(p => p.assembly).Append(typeof(ISettings).Assembly).SelectMany(a => a.GetTypes())
            .Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>()
                .LoadSettingAsync(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);

        //payment methods with their descriptor, and event consumers
        foreach (var (descriptor, assembly) in plugins)
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                if (typeof(IPaymentMethod).IsAssignableFrom(type))
                    services.AddScoped(typeof(IPaymentMethod), sp =>
                    {
                        var plugin = (IPaymentMethod)ActivatorUtilities.CreateInstance(sp, type);
                        plugin.PluginDescriptor = descriptor;
                        return plugin;
                    });
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;
        app.UseExceptionHandler(error => error.Run(context => context.Response.WriteAsync(
            context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error.Message ?? "")));
        app.UseSession();

        foreach (var routeProvider in plugins.SelectMany(p => p.assembly.GetTypes())
            .Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId?}", new { controller = "Checkout", action = "Completed" });
        app.MapAreaControllerRoute("admin", "Admin", "Admin/{controller=Common}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        return app;
    }

    /// <summary>Seeds the store's data and installs the plugin on its first start, then points it at the gateway</summary>
    public static async Task InitializeAsync(WebApplication app)
    {
        using var scope = app.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var config = app.Configuration;
        var url = (config["urls"] ?? "").Split(';')[0].TrimEnd('/');

        await sp.GetRequiredService<IRepository<Store>>().InsertAsync(new List<Store>
        {
            new() { Name = "Your store name", Url = url + "/", CompanyAddress = "1 Main Street, New York", CompanyPhoneNumber = "555-0100" },
            new() { Name = "Second store", Url = url + "/second/" }
        });
        var currencies = new List<Currency> { new() { Name = "US Dollar", CurrencyCode = "USD", Rate = 1 }, new() { Name = "Euro", CurrencyCode = "EUR", Rate = 0.9m } };
        await sp.GetRequiredService<IRepository<Currency>>().InsertAsync(currencies);
        var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en" };
        await sp.GetRequiredService<IRepository<Language>>().InsertAsync(language);
        await sp.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = "Admin.Plugins.Saved", ResourceValue = "The plugin has been saved" });
        var country = new Country { Name = "United States", ThreeLetterIsoCode = "USA" };
        await sp.GetRequiredService<IRepository<Country>>().InsertAsync(country);
        var state = new StateProvince { Name = "New York" };
        await sp.GetRequiredService<IRepository<StateProvince>>().InsertAsync(state);
        var addresses = new List<Address>
        {
            new() { FirstName = "John", LastName = "Smith", Email = "admin@yourstore.com", CountryId = country.Id, StateProvinceId = state.Id, City = "New York", Address1 = "21 West 52nd Street", ZipPostalCode = "10021", PhoneNumber = "12345678" },
            new() { FirstName = "John", LastName = "Smith", Email = "admin@yourstore.com", Company = "Acme", CountryId = country.Id, StateProvinceId = state.Id, City = "Brooklyn", Address1 = "300 Atlantic Avenue", ZipPostalCode = "11201" }
        };
        await sp.GetRequiredService<IRepository<Address>>().InsertAsync(addresses);
        var customer = new Customer { Email = "admin@yourstore.com", IsAdmin = true, BillingAddressId = addresses[0].Id, ShippingAddressId = addresses[1].Id };
        await sp.GetRequiredService<IRepository<Customer>>().InsertAsync(customer);
        var products = new List<Product> { new() { Name = "Laptop", Price = 1200m }, new() { Name = "Wireless mouse", Price = 25.5m } };
        await sp.GetRequiredService<IRepository<Product>>().InsertAsync(products);
        await AddToCartAsync(sp, customer.Id, 1, products[0].Id, 1);
        await AddToCartAsync(sp, customer.Id, 1, products[1].Id, 2);

        var settingService = sp.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currencies[0].Id });
        await settingService.SaveSettingAsync(new ShoppingCartSettings { RoundPricesDuringCalculation = true });
        await settingService.SaveSettingAsync(new PaymentSettings());

        // Unlike nopCommerce, which installs a plugin through its plugin service and keeps a
        // record of installed plugins, this calls InstallAsync directly on each payment method
        // resolved from the container on every InitializeAsync call, and keeps no such record.
        foreach (var plugin in sp.GetServices<IPaymentMethod>())
            await plugin.InstallAsync();

        if (!string.IsNullOrEmpty(config["Gateway:Url"]))
        {
            var settings = await settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>();
            settings.ApiEndpoint = config["Gateway:Url"].TrimEnd('/') + "/api/nvp/version/73";
            settings.MerchantId = config["Gateway:MerchantId"];
            settings.Password = sp.GetRequiredService<IEncryptionService>().EncryptText(config["Gateway:Password"]);
            settings.MerchantName = "Your store name";
            await settingService.SaveSettingAsync(settings);
        }
    }

    public static async Task AddToCartAsync(IServiceProvider sp, int customerId, int storeId, int productId, int quantity)
    {
        var cart = sp.GetRequiredService<IRepository<ShoppingCartItem>>();
        var item = cart.Table.FirstOrDefault(i => i.CustomerId == customerId && i.StoreId == storeId && i.ProductId == productId);
        if (item == null)
            await cart.InsertAsync(new ShoppingCartItem { CustomerId = customerId, StoreId = storeId, ProductId = productId, Quantity = quantity, ShoppingCartType = ShoppingCartType.ShoppingCart });
        else
        {
            item.Quantity += quantity;
            await cart.UpdateAsync(item);
        }
    }
}
