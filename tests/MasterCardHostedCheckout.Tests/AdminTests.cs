/*
 * Admin-side tests of the plugin run against a shared host from the "host" collection, and xUnit
 * builds a new AdminTests for each test, so the constructor's reset runs before every test. Each
 * test drives the host over HTTP with Get, Post and Text. It then checks the outcome directly in
 * repositories and services: raw setting rows with their StoreId, locale resources, the encryption
 * service and the active payment methods. Form builds a complete configure form, so each save test
 * changes only the fields it names.
 */
using System.Net;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Xunit;

namespace MasterCardHostedCheckout.Tests;

/// <summary>Install, uninstall, configuration, trial, debug log, warnings, the method at checkout</summary>
[Collection("host")]
public class AdminTests
{
    /// <summary>
    /// One path serves both the page on GET and the save on POST; the controller's other actions
    /// sit beside it under /Admin/MasterCardHostedCheckoutSettings.
    /// </summary>
    private const string Configure = "/Admin/MasterCardHostedCheckoutSettings/Configure";
    private readonly HostFixture _host;

    public AdminTests(HostFixture host)
    {
        _host = host;
        // A constructor can't await, so the reset is run to completion synchronously here.
        _host.ResetAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads raw setting rows, named by the lower-case class prefix, so tests can see which store a
    /// value was written for (StoreId 0 for all stores); loading the settings class would hide
    /// that.
    /// </summary>
    private IQueryable<Setting> Settings => _host.Service<IRepository<Setting>>().Table.Where(s => s.Name.StartsWith("mastercardhostedcheckoutsettings."));

    private IQueryable<LocaleStringResource> Resources => _host.Service<IRepository<LocaleStringResource>>().Table;

    [Fact]
    public async Task InstallStoresResourcesSettingsAndActivatesTheMethod_UninstallRemovesThem()
    {
        Assert.Equal("API endpoint", Resources.Single(r => r.ResourceName == "Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.ApiEndpoint").ResourceValue);
        Assert.Contains(Resources, r => r.ResourceName == "ZENDATRA.MASTERCARD.RESPONSE.1002");
        Assert.Contains(PluginLog.SystemName, (await _host.Service<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);

        // Uninstall goes through the same Install action with uninstall=true; afterwards no
        // resource, setting or active-method entry of the plugin may remain.
        await _host.Post("/Admin/Common/Install", ("systemName", PluginLog.SystemName), ("uninstall", "true"));
        Assert.DoesNotContain(Resources, r => r.ResourceName.Contains("MelveVo.Plugin.Payments.MasterCardHostedCheckout"));
        Assert.Empty(Settings);
        Assert.DoesNotContain(PluginLog.SystemName, (await _host.Service<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);

        await _host.Post("/Admin/Common/Install", ("systemName", PluginLog.SystemName));
        // After a fresh install the defaults are stored as enum names, not as the numeric ids that
        // the configure form posts.
        Assert.Equal("AuthorizeAndCapture", Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.transactmode").Value);
        Assert.Equal("AfterPayment", Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.createordermode").Value);
        Assert.Contains(PluginLog.SystemName, (await _host.Service<ISettingService>().LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
    }

    [Fact]
    public async Task ConfigureShowsTheSettingsMaskedPasswordChoicesLicenceAndRestoresResources()
    {
        var missing = Resources.Single(r => r.ResourceName == "Admin.MelveVo.Plugin.Payments.MasterCardHostedCheckout.MerchantName");
        // One resource is deleted first so the page can show that it is put back: "Merchant name"
        // still appears below.
        await _host.Service<IRepository<LocaleStringResource>>().DeleteAsync(missing);

        var page = await _host.Text(Configure);
        // The password field shows only the mask; the stored password must not reach the page.
        Assert.Contains($"value=\"{MasterCardHostedCheckoutDefaults.EncryptMask}\"", page);
        Assert.DoesNotContain(HostFixture.Password, page);
        Assert.Contains("value=\"TESTMERCHANT\"", page);
        Assert.Contains("<option value=\"https://test-gateway.mastercard.com/api/nvp/version/61\">", page);
        Assert.Contains("<option selected=\"selected\" value=\"2\">AuthorizeAndCapture</option>", page);
        Assert.Contains("<option value=\"3\">OnePageCheckout</option>", page);
        Assert.Contains("Licence status: <span id=\"license-status\">Unregistered</span>", page);
        Assert.Matches("id=\"trial-end\">\\d\\d/\\d\\d/\\d{4}<", page);
        Assert.Contains("class=\"notification error\">The MasterCard Hosted Checkout plugin is not registered", page);
        Assert.Contains("Merchant name", page);
        // Override checkboxes appear only once a store scope is chosen, as the next two lines
        // show.
        Assert.DoesNotContain("ApiEndpoint_OverrideForStore", page);

        await _host.Post("/Admin/Common/SetStoreScope", ("storeId", "1"));
        Assert.Contains("name=\"ApiEndpoint_OverrideForStore\"", await _host.Text(Configure));
    }

    [Fact]
    public async Task ConfigureAccessIsForAdminsOnly()
    {
        var customers = _host.Service<IRepository<Customer>>();
        // The first customer is taken to be the logged-in admin; the flag is put back in finally,
        // so later tests on the shared host keep access even when the assertion fails.
        var admin = customers.Table.First();
        admin.IsAdmin = false;
        await customers.UpdateAsync(admin);
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await _host.Get(Configure)).StatusCode);
        }
        finally
        {
            admin.IsAdmin = true;
            await customers.UpdateAsync(admin);
        }
    }

    /// <summary>
    /// Builds a full configure form from fixed values, then overwrites entries by name; for
    /// example, Form(("Password", "new secret")) sends every default except the password.
    /// </summary>
    private static (string, string)[] Form(params (string, string)[] changes)
    {
        var form = new Dictionary<string, string>
        {
            ["ApiEndpoint"] = "", ["MerchantId"] = "TESTMERCHANT", ["Password"] = MasterCardHostedCheckoutDefaults.EncryptMask, ["MerchantName"] = "Shop",
            ["TransactModeId"] = "1", ["PaymentModeId"] = "1", ["CreateOrderModeId"] = "1", ["AdditionalFee"] = "2.5", ["AdditionalFeePercentage"] = "true",
            ["showDebugInfo"] = "true", ["SerialNumber"] = "  S71-NUMBER  ", ["SkipPaymentInfo"] = "false", ["SupportMultiCurrency"] = "true", ["UseSandbox"] = "false"
        };
        foreach (var (name, value) in changes)
            form[name] = value;
        return form.Select(f => (f.Key, f.Value)).ToArray();
    }

    [Fact]
    public async Task ConfigureSaveStoresTheFormForAllStores()
    {
        var before = Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.password").Value;
        var response = await _host.Post(Configure, Form());
        var page = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

        Assert.Contains("class=\"notification success\">The plugin has been saved", page);
        var settings = await _host.Service<ISettingService>().LoadSettingAsync<MasterCardHostedCheckoutSettings>();
        // The form sends an empty ApiEndpoint, so this is the value the save puts in its place.
        Assert.Equal("https://na-gateway.mastercard.com/api/nvp/version/73", settings.ApiEndpoint);
        // Posting the mask leaves the stored, encrypted password as it was.
        Assert.Equal(before, settings.Password);
        // The serial number was posted as "  S71-NUMBER  " and is saved trimmed.
        Assert.Equal("S71-NUMBER", settings.SerialNumber);
        Assert.Equal((TransactMode.Authorize, PaymentMode.Lightbox, CreateOrderMode.BeforePayment), (settings.TransactMode, settings.PaymentMode, settings.CreateOrderMode));
        Assert.True(settings.showDebugInfo && settings.SupportMultiCurrency && settings.AdditionalFeePercentage);
        Assert.Equal(2.5m, settings.AdditionalFee);

        await _host.Post(Configure, Form(("Password", "new secret")));
        var password = Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.password").Value;
        // A new password is saved encrypted, and the encryption service gives it back.
        Assert.NotEqual("new secret", password);
        Assert.Equal("new secret", _host.Service<IEncryptionService>().DecryptText(password));
    }

    [Fact]
    public async Task ConfigureSaveWithAStoreScopeOverridesOnlyTheCheckedFields()
    {
        await _host.Post("/Admin/Common/SetStoreScope", ("storeId", "2"));
        // Only MerchantId carries an _OverrideForStore flag, so MerchantName is not written for
        // store 2 despite its changed value.
        await _host.Post(Configure, Form(("MerchantId", "STORE2"), ("MerchantId_OverrideForStore", "true"), ("MerchantName", "Not saved")));

        Assert.Equal("STORE2", Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.merchantid" && s.StoreId == 2).Value);
        Assert.Equal("TESTMERCHANT", Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.merchantid" && s.StoreId == 0).Value);
        Assert.DoesNotContain(Settings, s => s.Name == "mastercardhostedcheckoutsettings.merchantname" && s.StoreId == 2);
        // Fields without an override flag get no store 2 row; the all-stores value stays under
        // store 0.
        Assert.Equal("True", Settings.Single(s => s.Name == "mastercardhostedcheckoutsettings.showdebuginfo" && s.StoreId == 0).Value);
        Assert.DoesNotContain(Settings, s => s.Name == "mastercardhostedcheckoutsettings.showdebuginfo" && s.StoreId == 2);
        Assert.Contains("name=\"MerchantId_OverrideForStore\" type=\"checkbox\" value=\"true\"", await _host.Text(Configure));

        // Still in store 2 scope, a save with no override flag deletes every store 2 row,
        // MerchantId's included.
        await _host.Post(Configure, Form(("MerchantId", "TESTMERCHANT")));
        Assert.DoesNotContain(Settings, s => s.StoreId == 2);
    }

    [Fact]
    public async Task ConfigureSaveOfAFormThatDoesNotBindSavesNothing()
    {
        // A non-numeric AdditionalFee fails binding. The page still answers 200 but without the
        // success notice, and the changed MerchantId is not stored either.
        var response = await _host.Post(Configure, Form(("AdditionalFee", "not a number"), ("MerchantId", "CHANGED")));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.DoesNotContain("The plugin has been saved", await response.Content.ReadAsStringAsync());
        Assert.Equal("TESTMERCHANT", (await _host.Service<ISettingService>().LoadSettingAsync<MasterCardHostedCheckoutSettings>()).MerchantId);
    }

    [Fact]
    public async Task ExtendTrialShowsTheLicenceServersRefusal()
    {
        // The action redirects back to Configure, and the licence server's error shows only on the
        // page loaded after the redirect.
        var response = await _host.Get("/Admin/MasterCardHostedCheckoutSettings/ExtendTrial");
        Assert.Equal(Configure, response.Headers.Location.OriginalString);
        Assert.Contains("class=\"notification error\">Сервер вернул ошибку", await _host.Text(Configure));
    }

    [Fact]
    public async Task DebugLogHoldsGatewayRequestsAndCallbacks_DownloadAndClear()
    {
        // Debug logging is turned on for this test only. Opening the payment info page makes the
        // plugin create a checkout session, and the cancel callback adds an entry with its reason.
        await _host.ResetAsync(s => s.showDebugInfo = true);
        await _host.Text("/Checkout/PaymentInfo");
        await _host.Get("/plugins/mastercardhostedcheckoutpayment/cancelcallbackhandler?reason=test");

        var response = await _host.Get("/Admin/MasterCardHostedCheckoutSettings/GetLogFile");
        var log = await response.Content.ReadAsStringAsync();
        Assert.Equal("MasterCardHostedCheckout_Diagnostic.log", response.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("apiOperation=CREATE_CHECKOUT_SESSION", log);
        // The log keeps request fields URL-encoded but masks apiPassword, so the real password
        // never appears.
        Assert.Contains("apiPassword=*****", log);
        Assert.Contains("&order.amount=1376.10&order.currency=USD", log);
        Assert.Contains("&tax.amount.1=125.10", log);
        Assert.Contains("&interaction.merchant.address.line1=1+Main+Street%2C+New+York", log);
        Assert.Contains("&billing.address.city=New+York&billing.address.country=USA", log);
        Assert.Contains("&shipping.address.city=Brooklyn", log);
        Assert.DoesNotContain(HostFixture.Password, log);
        Assert.Contains("successIndicator", log);
        Assert.Contains("CancelCallbackHandler", log);
        Assert.Contains("reason - test", log);

        await _host.Get("/Admin/MasterCardHostedCheckoutSettings/ClearLogFile");
        // Clearing deletes the log file, and asking for the file afterwards gives a redirect
        // instead of a download.
        Assert.False(File.Exists(_host.LogPath));
        Assert.Equal(HttpStatusCode.Redirect, (await _host.Get("/Admin/MasterCardHostedCheckoutSettings/GetLogFile")).StatusCode);
    }

    [Fact]
    public async Task DebugLogStaysEmptyWhenDebugIsOff()
    {
        // With showDebugInfo left off, the same request writes no log file at all.
        await _host.Text("/Checkout/PaymentInfo");
        Assert.False(File.Exists(_host.LogPath));
    }

    [Fact]
    public async Task SystemWarningsCarryTheLicenceMessage()
    {
        // The licence message also appears in the system warnings list, prefixed with the plugin
        // name.
        Assert.Contains("<li class=\"CopyrightRemovalKey\">MasterCardHostedCheckout: The MasterCard Hosted Checkout plugin is not registered", await _host.Text("/Admin/Common/Warnings"));
    }

    [Fact]
    public async Task PaymentMethodShowsDescriptionAndFixedOrPercentageFee()
    {
        // A fixed fee of 5 shows as 5.00. With AdditionalFeePercentage set, a fee of 10 shows as
        // 125.10, one tenth of 1251.00.
        await _host.ResetAsync(s => s.AdditionalFee = 5);
        var page = await _host.Text("/Checkout/PaymentMethod");
        Assert.Contains("(fee: 5.00)", page);
        Assert.Contains("Pay by credit or debit card on MasterCard's secure payment page", page);

        await _host.ResetAsync(s => { s.AdditionalFee = 10; s.AdditionalFeePercentage = true; });
        Assert.Contains("(fee: 125.10)", await _host.Text("/Checkout/PaymentMethod"));
        // The admin index links to the plugin's Configure page by the host's full URL.
        Assert.Contains($"href=\"{_host.Url}/Admin/MasterCardHostedCheckoutSettings/Configure\"", await _host.Text("/Admin/Common/Index"));
    }
}
