using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Recipes;

/// <summary>
/// A round adjusted price to offer for a sheet: the price its margin gives, taken to the business's
/// rounding step in its rounding mode, with the margin that price really yields.
/// </summary>
public sealed record AdjustedPriceSuggestion(decimal Price, decimal RealMarginPercent)
{
    /// <summary>
    /// Null when the sheet gives no price. The sheet's own adjusted price is set aside for the
    /// calculation and put back afterwards.
    /// </summary>
    public static async Task<AdjustedPriceSuggestion?> SuggestAsync(ICostSheetCalculator calculator,
        CostSheet sheet, CostMarginFormula formula, decimal step, PriceRounding rounding,
        CancellationToken ct = default)
    {
        var kept = sheet.AdjustedUnitPrice;
        try
        {
            sheet.AdjustedUnitPrice = null;
            var plain = await calculator.CalculateAsync(sheet, formula, ct);
            if (plain.Rows.Price <= 0m) return null;
            var price = Round(plain.Rows.Price, step, rounding);
            // The sales tax follows the adjusted price, so the real margin is read from a second
            // calculation at the rounded price.
            sheet.AdjustedUnitPrice = price;
            var adjusted = await calculator.CalculateAsync(sheet, formula, ct);
            return calculator.DeriveMarginPercent(adjusted.Rows.TotalCostAndExpenses, price, formula) is { } margin
                ? new AdjustedPriceSuggestion(price, margin)
                : null;
        }
        finally
        {
            sheet.AdjustedUnitPrice = kept;
        }
    }

    private static decimal Round(decimal price, decimal step, PriceRounding rounding)
    {
        if (step <= 0m) return Math.Round(price, 2);
        return rounding switch
        {
            PriceRounding.Up => Math.Ceiling(price / step) * step,
            PriceRounding.Nearest => Math.Max(step, Math.Round(price / step, MidpointRounding.AwayFromZero) * step),
            _ => Valdarex.Finance.PriceRounding.Floor(price, step),
        };
    }
}
