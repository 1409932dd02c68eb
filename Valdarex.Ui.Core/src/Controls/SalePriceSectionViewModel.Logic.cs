using System.Threading.Tasks;
using Valdarex.Finance;

namespace Valdarex.Ui.Core.Controls;

public sealed partial class SalePriceSectionViewModel
{
    /// <summary>The row pinned as the reference amount, or null when the margin takes the price.</summary>
    public SalePriceRow? FixedRow => SalePrices.FirstOrDefault(r => r.IsFixed);

    /// <summary>
    /// Making the margin the reference unpins every row and re-suggests them all from the margin.
    /// </summary>
    partial void OnIsMarginFixedChanged(bool value)
    {
        if (!value) return;
        if (_programmatic == 0 && !_loadingFixed) HasUserEdited = true;
        foreach (var r in SalePrices) r.IsFixed = false;
        if (!_loadingFixed) _ = RecomputeSuggestedPricesAsync();
    }

    /// <summary>
    /// A margin edit re-suggests every row while the margin is the reference; a derived margin
    /// leaves the rows alone.
    /// </summary>
    partial void OnMarginChanged(decimal value)
    {
        if (_derivingMargin) return;
        if (_programmatic == 0 && !_loadingFixed) HasUserEdited = true;
        if (!IsMarginFixed) return;
        _ = RecomputeSuggestedPricesAsync();
    }

    /// <summary>
    /// The only pin mutation — keeps the one invariant on both ends: the margin and exactly one
    /// reference row are never both fixed, and never neither.
    /// </summary>
    private void OnRowFixed(SalePriceRow chosen)
    {
        if (_programmatic == 0 && !_loadingFixed) HasUserEdited = true;
        IsMarginFixed = false;
        foreach (var r in SalePrices.Where(r => r != chosen)) r.IsFixed = false;
        _ = ApplyTypedPriceAsync(chosen);
    }

    /// <summary>
    /// The operator typed a fixed row's figure: derive the margin it implies and re-suggest every
    /// other row from that cost — writes bypass <see cref="SalePriceRow.Edited"/> and
    /// <see cref="SalePriceRow.Fixed"/> alike, so nothing loops back here.
    /// </summary>
    private async Task ApplyTypedPriceAsync(SalePriceRow typed)
    {
        if (_loadingFixed) return; // host rebuild, not a keystroke
        if (typed.Amount <= 0) return; // empty field — clearing never reprices the rows
        await FollowTypedPriceAsync(typed,
            costCurrency: _host.CostCurrencyId()); // not captured: keep deriving as stock lands
    }

    /// <summary>
    /// Reprices every table row to follow a typed fixed price — derives the margin the price
    /// implies against the landed cost, then converts the typed price down the
    /// <i>displayed</i> cross-rate table.
    /// </summary>
    /// <param name="costCurrency">The cost currency; null skips deriving the margin.</param>
    private async Task FollowTypedPriceAsync(SalePriceRow typed, Guid? costCurrency)
    {
        if (costCurrency is { } costCurrencyId)
        {
            var cost = await _host.LandedUnitCostAsync(); // async: stock may load after open
            if (cost > 0 &&
                _host.MarginFromPrice(cost, await _host.ConvertPriceAsync(typed.Amount, typed.CurrencyId, costCurrencyId)) is { } implied)
            {
                SetDerivedMargin(implied);
            }
        }

        foreach (var row in SalePrices.Where(r => r != typed).ToList())
        {
            var suggested = await _host.ConvertPriceAsync(typed.Amount, typed.CurrencyId, row.CurrencyId);
            row.ApplySuggested(row.CurrencyId == _baseId && typed.CurrencyId != _baseId
                ? PriceRounding.Floor(suggested, _host.RoundingStep) : Math.Round(suggested, 2));
        }
    }

    /// <summary>
    /// Suggests every derived cross-currency row from the current cost and margin — only while
    /// the margin is the reference. A derived row the operator edits becomes its own reference,
    /// pins itself, and switches the margin off.
    /// </summary>
    /// <param name="except">A row already typed to act as the reference, left untouched.</param>
    public async Task RecomputeSuggestedPricesAsync(SalePriceRow? except = null)
    {
        if (_host.CostCurrencyId() is not { } costCurrencyId) return;
        var cost = await _host.LandedUnitCostAsync();
        if (cost <= 0) return;

        decimal costWithMargin;
        try
        {
            if (await PriceOf(cost, Margin) is not { } priced) return;
            costWithMargin = priced;
        }
        catch (InvalidOperationException) { return; } // margin out of range mid-typing

        foreach (var row in SalePrices.Where(r => r != except).ToList())
        {
            var value = await _host.ConvertPriceAsync(costWithMargin, costCurrencyId, row.CurrencyId);
            row.ApplySuggested(row.CurrencyId == _baseId && (except is null
                    ? costCurrencyId != _baseId || _host.CostIsConvertedFromForeign
                    : except.CurrencyId != _baseId)
                ? PriceRounding.Floor(value, _host.RoundingStep) : Math.Round(value, 2));
        }
    }

    /// <summary>Runs the host's margin-to-price conversion under its own name.</summary>
    private Task<decimal?> PriceOf(decimal cost, decimal margin) => _host.PriceFromMarginAsync(cost, margin);
}
