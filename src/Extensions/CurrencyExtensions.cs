/*
 * Converts an amount held in the primary store currency into the given currency. It resolves the
 * currency service and cart settings from the engine container on each call, and it rounds the
 * converted value with that currency when the cart settings turn on rounding during calculation.
 */
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.MasterCardHostedCheckout.Extensions
{
    public static class CurrencyExtensions
    {
        /// <summary>
        /// Convert amount from the primary store currency to the passed currency.
        /// </summary>
        public static async Task<decimal> ConvertAmountToCurrencyAsync(this Currency currency , decimal amount)
        {
            //get currency servce
            var currencyService = EngineContext.Current.Resolve<ICurrencyService>();
            //get shoping cart settings
            var shoppingCartSettings = EngineContext.Current.Resolve<ShoppingCartSettings>();

            amount = await currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);

            // Rounding runs after conversion, so it works on the target-currency value and uses
            // that currency's rounding.
            if (shoppingCartSettings.RoundPricesDuringCalculation)
                amount = await EngineContext.Current.Resolve<IPriceCalculationService>().RoundPriceAsync(amount, currency);

            return amount;
        }


    }
}
