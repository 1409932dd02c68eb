/*
 * Refreshes the unit prices of detail rows from the latest lot price of each row's product, then
 * recalculates the sheet and requests an autosave when any row changed.
 */
using System.Windows;
using Valdarex.Recipes;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    /// <summary>
    /// Brings every priced detail row's unit price up to the latest lot price, in the lot's
    /// currency, skipping rows the user has adjusted.
    /// </summary>
    [RelayCommand]
    private async Task UpdateToCurrentPricesAsync()
    {
        ErrorMessage = string.Empty;

        var updated = 0;
        // Only rows with a product, quantity and unit price that the user has not adjusted
        // qualify, and ToList fixes the set before the awaits below.
        var candidates = Lines
            .Where(l => l.ProductId.HasValue && l.Quantity.HasValue && l.UnitPrice.HasValue && !l.IsAdjusted)
            .ToList();

        foreach (var line in candidates)
        {
            var latest = await _costResolver.ResolveFromLotInLotCurrencyAsync(_session.OrganizationId, line.ProductId!.Value);
            // A product with no lot price leaves its row unchanged and uncounted.
            if (latest is null) continue;

            // The currency changes together with the amount, because the lot price is in the lot's
            // currency.
            line.CurrencyId = latest.Value.CurrencyId;
            line.CurrencyCode = CodeOf(latest.Value.CurrencyId);
            line.UnitPrice = latest.Value.Amount;
            line.Recompute();
            line.LoadInputs();

            // Only purchase-sourced rows get new system values, holding this amount and currency
            // with the other three values null.
            if (line.Source == CostSheetLineSource.Purchase)
                line.SystemValues = new LineSystemValues(latest.Value.Amount, null, null, null, latest.Value.CurrencyId);

            updated++;
        }

        // The status shows the count even when it is zero, but an autosave is requested only when
        // at least one row changed.
        StatusMessage = string.Format(_loc.Get("Str_CostSheet_PricesUpdated"), updated);
        await RecalculateAsync();
        if (updated > 0) RequestAutoSave();
    }
}
