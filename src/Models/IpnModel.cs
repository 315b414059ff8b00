/*
 * Empty view model that adds no properties to the nopCommerce base model.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Models;

public record IpnModel : BaseNopModel
{
}
