/*
 * View model that gathers the gateway, session, amount and mode settings a payment view needs,
 * plus warning messages to show.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Payments.MasterCardHostedCheckout.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models;

public record PaymentInfoModel : BaseNopModel
{
    #region Ctor

    public PaymentInfoModel()
    {
        // Starts empty, so warnings can be appended without a null check.
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public string ApiEndpoint { get; set; }

    public string MerchantId { get; set; }

    public string SessionId { get; set; }

    public string CurrencyCode { get; set; }

    public decimal OrderTotal { get; set; }

    public string RedirectUrl { get; set; }

    public bool UseSandbox { get; set; }

    /// <summary>
    /// The type comes from the plugin's Domain namespace.
    /// </summary>
    public PaymentMode PaymentMode { get; set; }

    public IList<string> Warnings { get; set; }

    #endregion
}
