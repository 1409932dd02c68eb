using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>
/// The rates of a cost sheet — the figure that values every foreign-money component.
/// </summary>
/// <remarks>
/// Three rates can sit against one currency:
/// <list type="bullet">
/// <item><description>The <b>fixed</b> one this class manipulates — stored on the sheet, never recomputed.</description></item>
/// <item><description>The <b>live</b> one from Valdarex.Finance — looked up by the service and handed in at compute time.</description></item>
/// <item><description>The <b>system</b> one — sitting on <c>CostSheetLine.DollarRate</c>, written by the component pickers (the calculator's own applications).</description></item>
/// </list>
/// A live component reads the fixed rate when its sheet has one, else the system rate captured on
/// the line — that fallback is why an old sheet keeps the figures it had, while a sheet being
/// negotiated stops wandering.
/// </remarks>
public static class CostSheetRates
{
    /// <summary>The fixed rate for a currency, or null when the sheet's system rate should be used.</summary>
    /// <remarks>The sheet's base currency has no rate — it is the reference money.</remarks>
    public static decimal? FixedRateFor(CostSheet sheet, Guid currencyId)
    {
        if (currencyId == sheet.BaseCurrencyId)
            return null;

        var rate = sheet.Rates.FirstOrDefault(r => r.CurrencyId == currencyId);
        return rate is null || rate.Rate <= 0 ? null : rate.Rate;
    }

    /// <summary>Every foreign currency used by a live component, in first-appearance order.</summary>
    public static IReadOnlyList<Guid> ForeignCurrenciesUsed(CostSheet sheet) =>
        [.. sheet.Lines
            .Select(l => l.CurrencyId).Where(c => c != sheet.BaseCurrencyId && c != Guid.Empty).Distinct()];

    /// <summary>Foreign currencies used by a live component that so far have nothing but the system rate behind them.</summary>
    public static IReadOnlyList<Guid> UsedWithoutFixedRate(CostSheet sheet) =>
        [.. ForeignCurrenciesUsed(sheet).Where(c => FixedRateFor(sheet, c) is null)];

    /// <summary>Sets or clears the fixed rate for a currency — a rate of null or zero removes it.</summary>
    public static void Set(CostSheet sheet, Guid currencyId, decimal? rate, DateOnly rateDate)
    {
        var existing = sheet.Rates.FirstOrDefault(r => r.CurrencyId == currencyId);

        if (rate is null or <= 0)
        {
            if (existing is not null) sheet.Rates.Remove(existing);
            return;
        }

        if (existing is null)
            sheet.Rates.Add(new CostSheetRate { CostSheetId = sheet.Id, CurrencyId = currencyId, Rate = rate.Value, RateDate = rateDate });
        else
        {
            existing.Rate = rate.Value;
            existing.RateDate = rateDate;
        }
    }
}
