// Stand-in for nopCommerce 4.70 (Nop.Services): the services that the plugin calls, with plain in-memory implementations
// that do the work the plugin relies on. Written from the plugin's calls, not from nopCommerce's source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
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
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Payments;

namespace Nop.Services
{
    public static class ExtensionMethods
    {
        /// <summary>The enum's values as a select list, the current one selected</summary>
        public static Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            // Names are the raw enum member names here; nopCommerce's version looks up localized
            // names by default.
            var values = Enum.GetValues<TEnum>().Select(e => new { ID = Convert.ToInt32(e), Name = e.ToString() });
            return Task.FromResult(new SelectList(values, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null));
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task InsertSettingAsync(Setting setting, bool clearCache = true);
        Task UpdateSettingAsync(Setting setting, bool clearCache = true);
        Task ClearCacheAsync();
    }

    /// <summary>Settings as name/value/store rows, named "typename.propertyname" in lower case</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private static IEnumerable<PropertyInfo> Properties(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        private static string ToText(object value) => value switch
        {
            null => "",
            IEnumerable<string> list => string.Join(",", list),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(List<string>))
                return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private Setting Find(string key, int storeId, bool loadShared) =>
            _settingRepository.Table.FirstOrDefault(s => s.Name.ToLower() == key.Trim().ToLowerInvariant() && s.StoreId == storeId)
            ?? (loadShared && storeId > 0 ? Find(key, 0, false) : null);

        private async Task SetAsync(string key, object value, int storeId)
        {
            var setting = Find(key, storeId, false);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = ToText(value), StoreId = storeId });
            else
            {
                setting.Value = ToText(value);
                await _settingRepository.UpdateAsync(setting);
            }
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in Properties(type))
            {
                var setting = Find(Key(type, property.Name), storeId, true);
                if (setting == null)
                    continue;
                try
                {
                    // A value that cannot be parsed throws here unless it is empty, whereas
                    // nopCommerce skips any value that its type converter reports as invalid.
                    property.SetValue(settings, FromText(setting.Value, property.PropertyType));
                }
                catch (Exception) when (setting.Value == "")
                {
                }
            }
            return Task.FromResult(settings);
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in Properties(typeof(T)))
                await SetAsync(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetAsync(Key(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (Find(Key(keySelector), storeId, false) is Setting setting)
                await _settingRepository.DeleteAsync(setting);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(Find(Key(keySelector), storeId, false) != null);

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            foreach (var setting in _settingRepository.Table.Where(s => s.Name.ToLower().StartsWith(prefix)).ToList())
                await _settingRepository.DeleteAsync(setting);
        }

        public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            var setting = Find(key, storeId, loadSharedValueIfNotFound);
            return Task.FromResult(setting == null ? defaultValue : (T)FromText(setting.Value, typeof(T)));
        }

        public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false) =>
            Task.FromResult(Find(key, storeId, loadSharedValueIfNotFound));

        public Task InsertSettingAsync(Setting setting, bool clearCache = true) => _settingRepository.InsertAsync(setting);

        public Task UpdateSettingAsync(Setting setting, bool clearCache = true) => _settingRepository.UpdateAsync(setting);

        /// <summary>Settings are read from the rows on every load, so there is no cache to clear</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    /// <summary>Reads the LocaleStringResource rows of the working language; an unknown name gives back the name</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly IWorkContext _workContext;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, IWorkContext workContext)
        {
            _resourceRepository = resourceRepository;
            _workContext = workContext;
        }

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            var key = resourceKey.Trim().ToLowerInvariant();
            return _resourceRepository.Table.FirstOrDefault(r => r.LanguageId == language.Id && r.ResourceName.ToLower() == key)?.ResourceValue ?? resourceKey;
        }
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        /// <summary>
        /// showHidden is ignored and every language row is returned, while nopCommerce leaves out
        /// unpublished languages unless showHidden is true.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) => Task.FromResult<IList<Language>>(_languageRepository.Table.ToList());
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult<IList<Store>>(_storeRepository.Table.ToList());

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }

    /// <summary>The current store is the one whose URL the request came to, else the first; the admin's store scope is the customer's attribute</summary>
    public class StoreContext : IStoreContext
    {
        private readonly IRepository<Store> _storeRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWorkContext _workContext;
        private readonly IGenericAttributeService _genericAttributeService;

        public StoreContext(IRepository<Store> storeRepository, IHttpContextAccessor httpContextAccessor, IWorkContext workContext, IGenericAttributeService genericAttributeService)
        {
            _storeRepository = storeRepository;
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _genericAttributeService = genericAttributeService;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            var stores = _storeRepository.Table.ToList();
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value;
            return Task.FromResult(stores.FirstOrDefault(s => host != null && Uri.TryCreate(s.Url, UriKind.Absolute, out var url) && url.Authority.Equals(host, StringComparison.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault());
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_storeRepository.Table.Count() < 2)
                return 0;
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            return await _storeRepository.GetByIdAsync(storeId) != null ? storeId : 0;
        }
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _attributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> attributeRepository) => _attributeRepository = attributeRepository;

        private GenericAttribute Find(BaseEntity entity, string key, int storeId) =>
            _attributeRepository.Table.FirstOrDefault(a => a.KeyGroup == entity.GetType().Name && a.EntityId == entity.Id && a.Key == key && a.StoreId == storeId);

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            // Values are kept as JSON here, so a string is stored with its quotes and only null
            // deletes the row; nopCommerce stores the value converted to plain text and deletes
            // the attribute when that text is empty or whitespace.
            var text = value == null ? "" : JsonSerializer.Serialize(value);
            var attribute = Find(entity, key, storeId);
            if (attribute != null && value == null)
                await _attributeRepository.DeleteAsync(attribute);
            else if (attribute != null)
            {
                attribute.Value = text;
                await _attributeRepository.UpdateAsync(attribute);
            }
            else if (value != null)
                await _attributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = Find(entity, key, storeId);
            return Task.FromResult(attribute == null ? defaultValue : JsonSerializer.Deserialize<TPropType>(attribute.Value));
        }
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Address> _addressRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository)
        {
            _customerRepository = customerRepository;
            _addressRepository = addressRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);
        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => _addressRepository.GetByIdAsync(customer.BillingAddressId);
        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => _addressRepository.GetByIdAsync(customer.ShippingAddressId);
    }

    /// <summary>The current customer (the one in the session, else the first), the first language, and the customer's currency</summary>
    public class WorkContext : IWorkContext
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Language> _languageRepository;
        private readonly IRepository<Currency> _currencyRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISettingService _settingService;

        public WorkContext(IRepository<Customer> customerRepository, IRepository<Language> languageRepository, IRepository<Currency> currencyRepository,
            IHttpContextAccessor httpContextAccessor, ISettingService settingService)
        {
            _customerRepository = customerRepository;
            _languageRepository = languageRepository;
            _currencyRepository = currencyRepository;
            _httpContextAccessor = httpContextAccessor;
            _settingService = settingService;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            var session = _httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;
            // The customer comes from a session integer or else the first customer row;
            // nopCommerce identifies the customer by a cookie and creates a guest customer when
            // none is found.
            return await _customerRepository.GetByIdAsync(session?.GetInt32("CustomerId")) ?? _customerRepository.Table.FirstOrDefault();
        }

        /// <summary>
        /// Always the first language row here, whatever the customer or store, while nopCommerce
        /// chooses the working language per customer and store.
        /// </summary>
        public Task<Language> GetWorkingLanguageAsync() => Task.FromResult(_languageRepository.Table.FirstOrDefault());

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            return await _currencyRepository.GetByIdAsync(customer?.CurrencyId)
                ?? await _currencyRepository.GetByIdAsync((await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    /// <summary>Currencies convert by their rate against the primary store currency</summary>
    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly ISettingService _settingService;

        public CurrencyService(IRepository<Currency> currencyRepository, ISettingService settingService)
        {
            _currencyRepository = currencyRepository;
            _settingService = settingService;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(_currencyRepository.Table.FirstOrDefault(c => c.CurrencyCode.ToLower() == (currencyCode ?? "").ToLower()));

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var primary = await GetCurrencyByIdAsync((await _settingService.LoadSettingAsync<CurrencySettings>()).PrimaryStoreCurrencyId);
            return amount * targetCurrency.Rate / primary.Rate;
        }
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public Task<Country> GetCountryByAddressAsync(Address address) => _countryRepository.GetByIdAsync(address?.CountryId);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository) => _stateProvinceRepository = stateProvinceRepository;

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => _stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public interface IProductService
    {
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency argument is ignored: every value is rounded to two decimal places by
        /// Math.Round's default midpoint-to-even rule, so 2.345 gives 2.34, while nopCommerce
        /// rounds by the currency's rounding type.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2));
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository) => _productRepository = productRepository;

        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) =>
            Task.FromResult<IList<Product>>(_productRepository.Table.Where(p => productIds.Contains(p.Id)).ToList());
    }
}

namespace Nop.Services.Orders
{
    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal? shoppingCartTotal, decimal discountAmount, decimal appliedGiftCardsAmount, int redeemedRewardPoints, decimal redeemedRewardPointsAmount, decimal paymentMethodAdditionalFee)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task MarkAsAuthorizedAsync(Order order);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _cartRepository;

        public ShoppingCartService(IRepository<ShoppingCartItem> cartRepository) => _cartRepository = cartRepository;

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(_cartRepository.Table
                .Where(i => i.CustomerId == customer.Id && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)).ToList());
    }

    /// <summary>Price times quantity, the selected payment method's fee, and tax at one rate</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IServiceProvider _serviceProvider;
        private readonly decimal _taxRate;

        public OrderTotalCalculationService(IRepository<Product> productRepository, IServiceProvider serviceProvider, decimal taxRate)
        {
            _productRepository = productRepository;
            _serviceProvider = serviceProvider;
            _taxRate = taxRate;
        }

        private decimal SubTotal(IList<ShoppingCartItem> cart) =>
            cart.Sum(i => (_productRepository.Table.FirstOrDefault(p => p.Id == i.ProductId)?.Price ?? 0) * i.Quantity);

        private async Task<decimal> PaymentFeeAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any())
                return 0;
            var customer = await _serviceProvider.GetRequiredService<ICustomerService>().GetCustomerByIdAsync(cart[0].CustomerId);
            var systemName = await _serviceProvider.GetRequiredService<IGenericAttributeService>()
                .GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
            var paymentMethod = string.IsNullOrEmpty(systemName) ? null
                : await _serviceProvider.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
            return paymentMethod == null ? 0 : await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
        }

        /// <summary>
        /// The total here is only subtotal plus fee plus tax; discounts, gift cards, reward points
        /// and shipping are not applied, their parts come back as zero, and the total is never
        /// null. For example, a subtotal of 100, a fee of 5 and a tax rate of 0.2 give tax 21.00
        /// and a total of 126.00.
        /// </summary>
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, decimal appliedGiftCardsAmount, int redeemedRewardPoints, decimal redeemedRewardPointsAmount, decimal paymentMethodAdditionalFee)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var fee = usePaymentMethodAdditionalFee ? await PaymentFeeAsync(cart) : 0;
            var subTotal = SubTotal(cart);
            return (subTotal + fee + Tax(subTotal, fee), 0, 0, 0, 0, fee);
        }

        private decimal Tax(decimal subTotal, decimal fee) => Math.Round((subTotal + fee) * _taxRate, 2);

        public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            var tax = Tax(SubTotal(cart), usePaymentMethodAdditionalFee ? await PaymentFeeAsync(cart) : 0);
            return (tax, new SortedDictionary<decimal, decimal> { [_taxRate * 100] = tax });
        }

        /// <summary>
        /// A percentage fee is taken of the product subtotal here (2.5 on a subtotal of 200 gives
        /// 5.00), whereas nopCommerce takes it of the cart total without the payment fee.
        /// </summary>
        public Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (fee <= decimal.Zero)
                return Task.FromResult(decimal.Zero);
            return Task.FromResult(usePercentage ? Math.Round(SubTotal(cart) * fee / 100, 2) : fee);
        }
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);
        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) => Task.FromResult(_orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) => Task.FromResult<IList<OrderItem>>(_orderItemRepository.Table.Where(i => i.OrderId == orderId).ToList());
        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);
        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    /// <summary>Places orders from the customer's cart and moves their payment status</summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<ShoppingCartItem> _cartRepository;
        private readonly IRepository<Product> _productRepository;
        private readonly ICustomerService _customerService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IWorkContext _workContext;

        public OrderProcessingService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<ShoppingCartItem> cartRepository,
            IRepository<Product> productRepository, ICustomerService customerService, IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager, IWorkContext workContext)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _cartRepository = cartRepository;
            _productRepository = productRepository;
            _customerService = customerService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _paymentPluginManager = paymentPluginManager;
            _workContext = workContext;
        }

        /// <summary>
        /// Much less than nopCommerce's order placement: no checks of the customer, products,
        /// shipping or totals, no events or order notes, and the payment is processed before the
        /// totals are computed, so the payment method never sees an order total.
        /// </summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            var cart = customer == null ? new List<ShoppingCartItem>()
                : await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (!cart.Any())
            {
                result.Errors.Add("Cart is empty");
                return result;
            }
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (paymentMethod == null)
            {
                result.Errors.Add("Payment method couldn't be loaded");
                return result;
            }
            var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            foreach (var error in paymentResult.Errors)
                result.Errors.Add(error);
            if (!result.Success)
                return result;

            var (total, _, _, _, _, fee) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            var (tax, _) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = customer.ShippingAddressId,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CustomerCurrencyCode = (await _workContext.GetWorkingCurrencyAsync()).CurrencyCode,
                OrderSubtotal = total.Value - fee - tax,
                PaymentMethodAdditionalFee = fee,
                OrderTax = tax,
                OrderTotal = total.Value,
                PaymentStatus = paymentResult.NewPaymentStatus,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _orderRepository.InsertAsync(order);
            foreach (var item in cart)
            {
                var product = _productRepository.Table.First(p => p.Id == item.ProductId);
                await _orderItemRepository.InsertAsync(new OrderItem { OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity, UnitPrice = product.Price });
                await _cartRepository.DeleteAsync(item);
            }
            result.PlacedOrder = order;
            return result;
        }

        /// <summary>
        /// Cancelled orders are not checked here; nopCommerce also refuses an order whose status is
        /// cancelled.
        /// </summary>
        public bool CanMarkOrderAsPaid(Order order) =>
            order.PaymentStatus != PaymentStatus.Paid && order.PaymentStatus != PaymentStatus.Refunded && order.PaymentStatus != PaymentStatus.Voided;

        /// <summary>
        /// Sets the status and date and saves, nothing more: no CanMarkOrderAsPaid check, order
        /// note, paid event or order status update as in nopCommerce.
        /// </summary>
        public async Task MarkOrderAsPaidAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderRepository.UpdateAsync(order);
        }

        /// <summary>
        /// Sets the status and saves only; nopCommerce also adds an order note about the
        /// authorization.
        /// </summary>
        public async Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            await _orderRepository.UpdateAsync(order);
        }
    }
}

namespace Nop.Services.Shipping
{
    /// <summary>The plugin takes it in but calls none of its members</summary>
    public interface IShippingPluginManager { }

    public class ShippingPluginManager : IShippingPluginManager { }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository) => _logRepository = logRepository;

        /// <summary>
        /// The customer argument is ignored and no IP address or page URL is recorded, unlike
        /// nopCommerce's logger.
        /// </summary>
        private Task InsertAsync(string level, string message, Exception exception) =>
            _logRepository.InsertAsync(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Error", message, exception);
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Warning", message, exception);
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManagePaymentMethods = new() { Name = "Admin area. Manage Payment Methods", SystemName = "ManagePaymentMethods" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    public interface IEncryptionService
    {
        string EncryptText(string plainText, string encryptionPrivateKey = "");
        string DecryptText(string cipherText, string encryptionPrivateKey = "");
    }

    /// <summary>Grants the admin permissions to an admin customer only</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IWorkContext _workContext;

        public PermissionService(IWorkContext workContext) => _workContext = workContext;

        /// <summary>
        /// The permission argument is ignored here: any permission is granted to an admin customer
        /// and refused to others, where nopCommerce checks the permission against the customer's
        /// roles.
        /// </summary>
        public async Task<bool> AuthorizeAsync(PermissionRecord permission) => (await _workContext.GetCurrentCustomerAsync())?.IsAdmin == true;
    }

    /// <summary>AES with the host's key, or with the key given</summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly string _encryptionKey;

        public EncryptionService(string encryptionKey) => _encryptionKey = encryptionKey;

        private Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? _encryptionKey : key));
            return aes;
        }

        public string EncryptText(string plainText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(plainText))
                return plainText;
            using var aes = CreateAes(encryptionPrivateKey);
            return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV)).ToArray());
        }

        public string DecryptText(string cipherText, string encryptionPrivateKey = "")
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;
            using var aes = CreateAes(encryptionPrivateKey);
            var data = Convert.FromBase64String(cipherText);
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        IList<NotifyData> TakeNotifications();
    }

    /// <summary>Notifications kept in the session until the next page shows them</summary>
    public class NotificationService : INotificationService
    {
        private const string Key = "nop.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NotificationService(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private ISession Session => _httpContextAccessor.HttpContext?.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>()?.Session;

        private void Add(NotifyType type, string message)
        {
            if (Session == null)
                return;
            var list = Session.Get<List<NotifyData>>(Key) ?? new List<NotifyData>();
            list.Add(new NotifyData { Type = type, Message = message });
            Session.Set(Key, list);
        }

        /// <summary>
        /// encode is ignored here, so messages are kept as given; nopCommerce HTML-encodes the
        /// message when encode is true and keeps notifications in TempData rather than the session.
        /// </summary>
        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message);
        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message);

        public IList<NotifyData> TakeNotifications()
        {
            var list = Session?.Get<List<NotifyData>>(Key) ?? new List<NotifyData>();
            Session?.Remove(Key);
            return list;
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}
