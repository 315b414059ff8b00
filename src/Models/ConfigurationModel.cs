/*
 * Carries the plugin's admin configuration form between controller and view. Each setting has a
 * value property, and most also have a matching `_OverrideForStore` flag. The `int` mode settings
 * are each paired with a `SelectList` of their choices. It implements `ISettingsModel`, so the
 * form also carries the store scope it was loaded for.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc.Rendering;

using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ISettingsModel
    {
        #region Ctor

        /// <summary>
        /// Only `ApiEndpointValues` starts as an empty list, so items can be added to it without a
        /// null check. The three `SelectList` properties are not set here and stay null until
        /// assigned.
        /// </summary>
        public ConfigurationModel()
        {
            ApiEndpointValues = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Identifies which store scope the settings on this form were read for and will be saved
        /// against.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.ApiEndpoint")]
        public string ApiEndpoint { get; set; }
        /// <summary>
        /// Each `_OverrideForStore` flag records, for its own setting, whether a store-specific
        /// value is in use under the current scope.
        /// </summary>
        public bool ApiEndpoint_OverrideForStore { get; set; }
        /// <summary>
        /// Choices for the `ApiEndpoint` dropdown; the selected value is bound back into
        /// `ApiEndpoint` as a string.
        /// </summary>
        public IList<SelectListItem> ApiEndpointValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.MerchantId")]
        public string MerchantId { get; set; }
        public bool MerchantId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.Password")]
        public string Password { get; set; }
        public bool Password_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.MerchantName")]
        public string MerchantName { get; set; }
        public bool MerchantName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.UseSandbox")]
        public bool UseSandbox { get; set; }
        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.PaymentMode")]
        public int PaymentModeId { get; set; }
        public bool PaymentModeId_OverrideForStore { get; set; }
        public SelectList PaymentModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Held as a `string`, not a date type, so the model does no date parsing or validation of
        /// its own.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        #endregion
    }
}
