/*
 * Loads the editor's lookups: currencies, the base currency, the margin formula, current rates
 * toward the base, defaults, signers, units and positions. It then gives each cost line its
 * reference values and origin text from expense averages, newest purchase lots or position
 * salaries. It also refreshes product line prices from their last purchase and saves an edited
 * monthly volume. LoadCurrenciesAndFormulaAsync fills fields that the other methods share, such as
 * _baseCurrencyId, _systemRates and _defaults, and SaveSharedVolumeAsync keeps _defaults matched to
 * what it saves.
 */
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    private async Task LoadCurrenciesAndFormulaAsync()
    {
        // Each collection is cleared before it is refilled, so calling the load again replaces
        // entries instead of duplicating them.
        Currencies.Clear();
        foreach (var c in await _currencies.GetAllAsync(_session.OrganizationId))
            Currencies.Add(c);
        // The base is the currency flagged IsBase, else the first one loaded; with no currencies
        // at all it becomes Guid.Empty.
        _baseCurrencyId = (Currencies.FirstOrDefault(c => c.IsBase) ?? Currencies.FirstOrDefault())?.Id ?? Guid.Empty;
        var formula = await _settings.GetAsync(_session.OrganizationId, "app", "cost_margin_formula");
        // Any other payload, including a missing setting, selects Default.
        _formula = formula?.Payload == "margin_on_price"
            ? CostMarginFormula.MarginOnPrice : CostMarginFormula.Default;
        // Cleared so that a currency that is now inactive or base keeps no stale rate from an
        // earlier load.
        _systemRates.Clear();
        foreach (var c in Currencies.Where(c => !c.IsBase && c.Active))                                                      // Current rate of each foreign
        {                                                                                                                     //  currency toward the base.
            // When the rate lookup throws InvalidOperationException, that currency just has no
            // entry in _systemRates and the rest of the load goes on.
            try { _systemRates[c.Id] = await _exchange.GetCurrentRateAsync(_session.OrganizationId, c.Id, _baseCurrencyId); }
            catch (InvalidOperationException) { }
        }
        _defaults = await CostSheetDefaults.LoadAsync(_settings, _session.OrganizationId);
        await LoadSignersAsync();
        Units.Clear();
        foreach (var u in await _unitRepo.GetAllAsync(_session.OrganizationId)) Units.Add(u);
        Positions.Clear();
        foreach (var p in await _positionRepo.GetAllAsync(_session.OrganizationId)) Positions.Add(p);
        BuildExpenseRowOptions();
    }

    /// <summary>
    /// Records where each line's value comes from, with a text explaining it: the last
    /// purchase of a product, the current monthly average of an expense, or the position's salary.
    /// </summary>
    private async Task MarkSystemValuesAsync()
    {
        // Excluded lines are included so that they get reference values and origin text as well.
        var visible = Lines.Concat(_excluded).ToList();

        // ── The selected origin's own attributes ──
        // Expense: its current monthly average.
        // Product: its last purchase value + when, from the newest lot.
        // Position: the monthly salary and agreed hours.
        foreach (var l in visible)
        {
            switch (l.Source)
            {
                // If an expense has no matching average, its SystemValues becomes null but it
                // still gets the expense origin text.
                case CostSheetLineSource.Expense when l.SourceId is Guid expenseId:
                {
                    var avg = _averages.FirstOrDefault(a => a.CategoryId == expenseId);
                    l.SystemValues = avg is null ? null
                        : new LineSystemValues(null, avg.MonthlyAverage, null, null, null);
                    l.OriginText = ExpenseOriginText();
                    break;
                }

                case CostSheetLineSource.Purchase when l.ProductId is Guid productId:
                {
                    // The last purchase keeps its own currency; the newest lot's created
                    // timestamp dates it.
                    var last = await _costResolver.ResolveFromLotInLotCurrencyAsync(
                        _session.OrganizationId, productId);
                    var lots = await _lots.GetByProductAsync(_session.OrganizationId, productId);
                    // The newest lot only dates the origin text; the price itself comes from the
                    // resolver.
                    var lot = lots.OrderByDescending(l => l.CreatedAt).FirstOrDefault();
                    l.SystemValues = last is null ? null
                        : new LineSystemValues(last.Value.Amount, null, null, null, last.Value.CurrencyId);
                    l.OriginText = last is null
                        ? _loc.Get("Str_CostSheet_OriginNoPurchase")
                        : PurchaseOriginText(lot?.CreatedAt);
                    break;
                }

                // Lines whose source has no id, product or selected position match no case and
                // keep their earlier values.
                case CostSheetLineSource.Position when l.SelectedPosition is { } p:
                {
                    l.SystemValues = new LineSystemValues(
                        null, null, p.MonthlySalary, p.MonthlyHours, null);
                    l.OriginText = string.Format(CultureInfo.CurrentCulture,
                        _loc.Get("Str_CostSheet_OriginPosition"), p.Name);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the unit price of each priced, non-adjusted product line from its last purchase
    /// (<see cref="IProductCostResolver.ResolveFromLotInLotCurrencyAsync"/>): no purchase on record,
    /// the line is left as it is. The price is kept in the product's own lot currency; the row then
    /// recomputes its values.
    /// </summary>
    private async Task LoadProductValuesAsync()
    {
        ErrorMessage = string.Empty;
        var filled = 0;
        // Only lines with a product, quantity and price that are not adjusted are refreshed;
        // ToList takes a fixed snapshot before the awaits.
        foreach (var line in Lines.Where(l => l.ProductId is not null
            && l.Quantity is not null && l.UnitPrice is not null && !l.IsAdjusted).ToList())
        {
            var cost = await _costResolver.ResolveFromLotInLotCurrencyAsync(
                _session.OrganizationId, line.ProductId!.Value);
            if (cost is null) continue;
            // Currency and price are set before Recompute so the row recomputes from the purchase
            // values.
            line.CurrencyId = cost.Value.CurrencyId;
            line.CurrencyCode = CodeOf(cost.Value.CurrencyId);
            line.UnitPrice = cost.Value.Amount;
            line.Recompute();
            line.LoadInputs();
            // Only Purchase-sourced lines have their SystemValues replaced; other lines that carry
            // a product keep theirs.
            if (line.Source == CostSheetLineSource.Purchase)
                line.SystemValues = new LineSystemValues(cost.Value.Amount, null,
                    null, null, cost.Value.CurrencyId);
            filled++;
        }
        // The count covers only lines where a purchase was found; for example, 5 candidates with 2
        // lacking purchases report 3.
        StatusMessage = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_PricesUpdated"), filled);
        await RecalculateAsync();
        // Recalculation always runs, but autosave is requested only when at least one price
        // changed.
        if (filled > 0) RequestAutoSave();
    }

    // ── Monthly volume save ───────────────────────────────────────────────

    /// <summary>
    /// Persists the sheet's edited monthly volume as the new shared figure and
    /// keeps the loaded defaults in step with it.
    /// </summary>
    private async Task SaveSharedVolumeAsync()
    {
        // Does nothing unless the volume was edited.
        if (!_volumeEdited) return;
        var volume = Volume();
        await CostSheetDefaults.SaveMonthlyVolumeAsync(_settings, _session.OrganizationId, volume);
        // A null, zero or negative volume is kept in the defaults as null; for example, 0 becomes
        // null and 1200 stays 1200.
        _defaults = _defaults with { MonthlyVolume = volume is > 0m ? volume : null };
        // Clearing the flag stops a second call from saving the same volume again.
        _volumeEdited = false;
        OnPropertyChanged(nameof(VolumeIsShared));
    }
}
