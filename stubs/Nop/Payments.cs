// Stand-in for nopCommerce 4.70 (Nop.Services.Payments, Nop.Services.Plugins): the payment method contract, its request
// and result types, the plugin base and descriptor, and a payment plugin manager over the registered methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    /// <summary>What plugin.json says of a plugin</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public IList<string> SupportedVersions { get; set; } = new List<string>();
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    /// <summary>
    /// This stub's request carries only these four values; nopCommerce's ProcessPaymentRequest also
    /// holds the order total, credit card fields and custom values.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public string PaymentMethodSystemName { get; set; }
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>Loads the registered payment methods by system name; active ones are those that PaymentSettings names</summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingService _settingService;

        public PaymentPluginManager(IServiceProvider serviceProvider, ISettingService settingService)
        {
            _serviceProvider = serviceProvider;
            _settingService = settingService;
        }

        /// <summary>
        /// The customer and storeId arguments are ignored here, so no store or customer role limits
        /// apply, unlike nopCommerce, which loads a plugin only when it is allowed for that
        /// customer and store.
        /// </summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            Task.FromResult(_serviceProvider.GetServices<IPaymentMethod>()
                .FirstOrDefault(p => p.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)));

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            paymentMethod != null && _settingService.LoadSettingAsync<PaymentSettings>().GetAwaiter().GetResult()
                .ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase);
    }
}
