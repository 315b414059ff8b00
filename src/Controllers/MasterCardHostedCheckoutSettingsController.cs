/*
 * Serves the admin configuration page of the MasterCard hosted checkout payment plugin and writes
 * posted settings back through the nopCommerce setting service. The GET Configure loads settings
 * for the active store scope, masks the stored password, builds the endpoint and enum choice lists
 * and, for a specific store, records which values are overridden. The POST Configure validates the
 * model, copies it into the settings object, saves two values globally and the rest per store,
 * clears the setting cache and renders the GET page again. Every action first checks the
 * ManagePaymentMethods permission. The debug flag read at construction decides whether
 * ZENDATRALogger writes anything, and the log file it keeps can be downloaded or cleared from
 * here.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.IO;
using System.Net.Mime;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models;

using MelveVo.Plugin.Payments.MasterCardHostedCheckout;


namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Controllers
{
    /// <summary>
    /// Admin-area controller. Each public action returns AccessDeniedView when the current user
    /// lacks the ManagePaymentMethods permission, before any setting, trial call or log file is
    /// touched.
    /// </summary>
    public class MasterCardHostedCheckoutSettingsController : BaseAdminController
    {
        #region Fields
        
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// Fixed list of gateway endpoints offered in the drop-down: nine entries covering API
        /// versions 73, 68 and 61. Their order matters, because the POST handler falls back to the
        /// first entry when no endpoint is posted.
        /// </summary>
        private readonly string[] apiEndpoints;
        /// <summary>
        /// Created for each controller instance; it supplies the status, URL, trial and message
        /// values shown on the page, plus the renew and refresh calls used by the actions below.
        /// </summary>
        private readonly TestDataPlugin testData;
        /// <summary>
        /// Copied once in the constructor, so a value saved during this request does not change
        /// logging until a new controller instance is built.
        /// </summary>
        private bool showDebugInfo;
        /// <summary>
        /// Built in the constructor with the same debug flag, and also used directly by the log
        /// download and clear actions.
        /// </summary>
        private readonly ZENDATRALogger _logger;
        #endregion

        #region Ctor

        public MasterCardHostedCheckoutSettingsController(
            ISettingService settingService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper,
            MasterCardHostedCheckoutSettings masterCardHostedCheckoutSettings
        )
        {
            _settingService = settingService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
            apiEndpoints = new string[]
            {
                "https://na-gateway.mastercard.com/api/nvp/version/73",
                "https://eu-gateway.mastercard.com/api/nvp/version/73",
                "https://test-gateway.mastercard.com/api/nvp/version/73",
                "https://ap-gateway.mastercard.com/api/nvp/version/73",
                "https://na-gateway.mastercard.com/api/nvp/version/68",
                "https://eu-gateway.mastercard.com/api/nvp/version/68",
                "https://test-gateway.mastercard.com/api/nvp/version/68",
                "https://ap-gateway.mastercard.com/api/nvp/version/68",
                "https://test-gateway.mastercard.com/api/nvp/version/61"
            };
            testData = new TestDataPlugin();

            // Read from the injected settings object, not from the store-scoped settings loaded in
            // Configure, so logging follows whatever value the container resolved for this
            // request.
            showDebugInfo = masterCardHostedCheckoutSettings.showDebugInfo;
            _logger = new ZENDATRALogger(showDebugInfo);
        }

        #endregion

        #region Load logger
        /// <summary>
        /// Writes a message only when debug info was enabled at construction; otherwise the call
        /// completes without doing anything.
        /// </summary>
        private async Task LogAsync(string message) {
            if (showDebugInfo && _logger != null)
                await _logger.LogMessageAsync(message);
        }
        /// <summary>
        /// Both notification helpers persist the message for the next request by default, so
        /// messages survive the redirects issued by ExtendTrial and ClearLogFile.
        /// </summary>
        private void ErrorNotification(string error, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(error, persistForTheNextRequest);
        }

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        /// <summary>
        /// Joins the plugin views folder, the view name and the .cshtml extension; for example
        /// "Configure" becomes ViewsPath followed by "Configure.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return MasterCardHostedCheckoutDefaults.ViewsPath + viewName + ".cshtml";
        }
        #endregion

        /// <summary>
        /// Asks testData for a message and shows it as a persisted error notification only when it
        /// is non-empty; an empty or null message adds nothing.
        /// </summary>
        private async Task RegisterAndGetInfoAsync()
        {
            var message = await testData.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message, true);
        }

        /// <summary>
        /// GET handler that is also the last step of the POST handler, both on invalid input and
        /// after saving, so any change here also affects what is shown after a save.
        /// </summary>
        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // Install locale resources
            await InstallLocaleResources.UpdateAsync();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Scope 0 loads the shared values; a positive scope loads that store's values, with
            // the shared values filling in wherever no store-specific row exists.
            var mastercardSettings = await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(storeScope);
            string base_url = _webHelper.GetStoreLocation();
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                base_url = store.Url.Trim();
            }

            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                ApiEndpoint = mastercardSettings.ApiEndpoint,
                MerchantId = mastercardSettings.MerchantId,
                Password = mastercardSettings.Password,
                MerchantName = mastercardSettings.MerchantName,
                TransactModeId = Convert.ToInt32(mastercardSettings.TransactMode),
                TransactModeValues = await mastercardSettings.TransactMode.ToSelectListAsync(),
                PaymentModeId = Convert.ToInt32(mastercardSettings.PaymentMode),
                PaymentModeValues = await mastercardSettings.PaymentMode.ToSelectListAsync(),
                UseSandbox = mastercardSettings.UseSandbox,
                AdditionalFee = mastercardSettings.AdditionalFee,
                AdditionalFeePercentage = mastercardSettings.AdditionalFeePercentage,
                CreateOrderModeId = Convert.ToInt32(mastercardSettings.CreateOrderMode),
                CreateOrderModeValues = await mastercardSettings.CreateOrderMode.ToSelectListAsync(),
                SkipPaymentInfo = mastercardSettings.SkipPaymentInfo,
                SupportMultiCurrency = mastercardSettings.SupportMultiCurrency,
                showDebugInfo = mastercardSettings.showDebugInfo,
                SerialNumber = mastercardSettings.SerialNumber
            };

            // Status, store URL and trial end come from testData rather than from the stored
            // settings.
            model.LicenseStatus = await testData.GetLicenseStatusAsync();
            model.StoreUrl = await testData.GetStoreUrlAsync();

            model.TrialPeriodEnd = testData.GetTrialPeriodEnd();

            // The stored password never reaches the page. A non-blank value is replaced by the
            // mask so the POST handler can tell an untouched field from a newly typed password. An
            // empty password stays empty.
            if (!string.IsNullOrWhiteSpace(model.Password))
            {
                model.Password = MasterCardHostedCheckoutDefaults.EncryptMask;
            }

            // An item is marked selected only when it equals the stored endpoint exactly; a stored
            // value that is not in the list leaves no item selected.
            foreach (var endpoint in this.apiEndpoints)
            {
                model.ApiEndpointValues.Add(new SelectListItem
                {
                    Text = endpoint,
                    Value = endpoint,
                    Selected = endpoint == mastercardSettings.ApiEndpoint
                });
            }

            // Override flags are filled only for a specific store; at scope 0 they keep the
            // model's defaults.
            if (storeScope > 0)
            {
                // Each flag records whether a store-specific value exists for that setting; the
                // POST handler receives these flags back to decide how each per-store value is
                // saved.
                model.ApiEndpoint_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.ApiEndpoint, storeScope);
                model.MerchantId_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.MerchantId, storeScope);
                model.Password_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.Password, storeScope);
                model.MerchantName_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.MerchantName, storeScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.TransactMode, storeScope);
                model.PaymentModeId_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.PaymentMode, storeScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.UseSandbox, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.SkipPaymentInfo, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.CreateOrderMode, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.SupportMultiCurrency, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(mastercardSettings, setting => setting.AdditionalFeePercentage, storeScope);
            }

            // Runs after the model is built; its error notification is persisted, so it also shows
            // on the next request.
            await RegisterAndGetInfoAsync();

            return View(GetViewPath("Configure"), model);
        }

        /// <summary>
        /// Saves the posted settings; its result is the same view the GET handler renders.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // An invalid model is handed to the GET handler, which rebuilds the model from stored
            // settings, so the posted values are not shown back to the user.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var mastercardSettings = await _settingService.LoadSettingAsync<MasterCardHostedCheckoutSettings>(storeScope);
            string base_url = _webHelper.GetStoreLocation();
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                base_url = store.Url.Trim();
            }

            //save settings
            mastercardSettings.ApiEndpoint = model.ApiEndpoint;
            // A blank or missing endpoint falls back to apiEndpoints[0], so a non-empty endpoint
            // is always stored.
            if (string.IsNullOrWhiteSpace(mastercardSettings.ApiEndpoint))
            {
                mastercardSettings.ApiEndpoint = this.apiEndpoints[0];
            }
            mastercardSettings.MerchantId = model.MerchantId;
            mastercardSettings.MerchantName = model.MerchantName;
            // The posted integer ids are cast straight to the enums; a number with no defined
            // member is kept as that numeric value.
            mastercardSettings.TransactMode = (TransactMode)model.TransactModeId;
            mastercardSettings.PaymentMode = (PaymentMode)model.PaymentModeId;
            mastercardSettings.UseSandbox = model.UseSandbox;

            var encryptionService = EngineContext.Current.Resolve<IEncryptionService>();
            // Re-encrypts only when the posted password differs from the mask, so an unchanged
            // mask keeps the stored ciphertext. A null or empty posted password is encrypted as an
            // empty string and replaces the stored one.
            if (!((model.Password ?? "").Equals(MasterCardHostedCheckoutDefaults.EncryptMask)))
            {
                mastercardSettings.Password = encryptionService.EncryptText(model.Password ?? "");
            }

            mastercardSettings.AdditionalFee = model.AdditionalFee;
            mastercardSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            mastercardSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            mastercardSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            mastercardSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            mastercardSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial is stored as an empty string; otherwise its surrounding
            // whitespace is trimmed.
            mastercardSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // The debug flag and serial number are saved with store id 0, so all stores share them
            // whatever scope is chosen. Passing false for clearCache defers cache clearing until
            // every value is written.
            await _settingService.SaveSettingAsync(mastercardSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(mastercardSettings, x => x.SerialNumber, 0, false);


            // For each per-store setting, nopCommerce saves the value when the override flag is
            // set or the scope is 0, and otherwise deletes the store-specific value so the shared
            // one applies. Every call passes false for clearCache, so the cache is cleared once
            // below.
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.ApiEndpoint, model.ApiEndpoint_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.MerchantId, model.MerchantId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.Password, model.Password_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.MerchantName, model.MerchantName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.PaymentMode, model.PaymentModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(mastercardSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();
            // Runs only after every value has been saved and the cache cleared.
            await testData.RefreshRegisterAsync();

            // The success notice is persisted and appears on the page returned below.
            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            // Returns the GET view directly instead of redirecting, so the browser stays on the
            // POST URL.
            return await Configure();
        }

        /// <summary>
        /// On failure the debug text is logged (only when debug info is on) and each error from
        /// testData becomes its own error notification; on success a fixed English message is
        /// shown. Both paths redirect to the GET Configure.
        /// </summary>
        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            if (!await testData.RenewTrialPeriodAsync())
            {
                await LogAsync(testData.GetDebug());
                if (testData.HasErrors())
                {
                    foreach (var message in testData.GetErrors())
                    {
                        ErrorNotification(message, true);
                    }
                }
            }
            else
            {
                SuccessNotification("Trial period successfully renewed");
            }
            return RedirectToAction("Configure", "MasterCardHostedCheckoutSettings", new { area = "Admin" });
        }

        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // After clearing, redirects back to the configuration page without a notification.
            _logger.ClearLogFile();
            return RedirectToAction("Configure", "MasterCardHostedCheckoutSettings", new { area = "Admin" });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // Sends the log as plain text under its own file name when the file exists; otherwise
            // it redirects to the configuration page with no message.
            string logFile = _logger.GetLogFilePath();
            INopFileProvider fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            if (fileProvider.FileExists(logFile))
            {
                // Reads the whole file into memory before sending it.
                byte[]? fileBytes = await System.IO.File.ReadAllBytesAsync(logFile);
                return File(fileBytes, MediaTypeNames.Text.Plain, Path.GetFileName(logFile));
            }
            else
                return RedirectToAction(nameof(Configure), "MasterCardHostedCheckoutSettings", new { area = AreaNames.ADMIN });
        }
    }
}
