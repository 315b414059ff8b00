// Stand-in for nopCommerce 4.70 (Nop.Web.Framework, Nop.Web.Areas.Admin): controller, model, view component and
// routing bases, the display-name attribute and the system warning event that the plugin names.
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public partial record BaseNopModel
    {
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resource of the working language</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// This stub returns a bare 403 status code, whereas nopCommerce's base controller
        /// redirects to its access denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(403);
    }

    public abstract class BasePaymentController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// This stub sets only the Admin area, whereas nopCommerce's base admin controller also carries
    /// its admin authorization and antiforgery filters.
    /// </summary>
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>SEO-friendly language URLs are off here, so routes carry no language segment</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public partial record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
