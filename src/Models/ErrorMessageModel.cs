/*
 * View model that carries warning messages, built on the nopCommerce base model.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models;

public record ErrorMessageModel : BaseNopModel
{
    #region Ctor

    public ErrorMessageModel()
    {
        // Starts empty, so callers can add warnings without a null check.
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    public IList<string> Warnings { get; set; }

    #endregion
}
