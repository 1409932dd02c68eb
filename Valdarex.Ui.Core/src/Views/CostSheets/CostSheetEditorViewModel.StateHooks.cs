/*
 * Holds the editor's observable state as toolkit-generated properties, each of which also raises
 * change notices for the computed flags and texts that depend on it. Change hooks keep the
 * suggested price and the margin in step, using the _syncingMoney guard so that neither one
 * triggers the other in a loop. A recalculation requested during loading waits until IsLoading
 * turns false. A read-only change re-evaluates every command's availability and each line's
 * reorder state, and picking a version starts a version switch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// ViewModel del editor y documento de costos: encabezado, fórmula, líneas por categoría,
/// totales (MO directa + C.D.F.) y precio sugerido, todo en vivo.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{

    partial void OnNameChanged(string value) =>
        // El resumen del apartado colapsado refleja el nombre al vuelo.
        OnPropertyChanged(nameof(GeneralDataSummaryText));

    /// <summary>
    /// A margin typed by the user asks for a recalculation, but a margin written while syncing from
    /// the price is skipped so the two fields do not feed each other.
    /// </summary>
    partial void OnMarginPercentInputChanged(string value)
    {
        if (_syncingMoney) return;
        RequestRecalculation();
    }

    /// <summary>
    /// Both the complement cost and the per-unit expenses texts are shown from the total cost, so
    /// they must refresh whenever it changes.
    /// </summary>
    partial void OnTotalCostTextChanged(string value)
    {
        OnPropertyChanged(nameof(ComplementCostText));
        OnPropertyChanged(nameof(ExpensesPerUnitText));
    }

    /// <summary>
    /// Price to margin: a blank price clears the margin, while an unparsable price or a null result
    /// from the calculator leaves the margin as it was. The "0.##" format keeps at most two
    /// decimals, so 25.456 shows as 25.46 and 30 shows as 30.
    /// </summary>
    partial void OnSuggestedPriceInputChanged(string value)
    {
        if (_syncingMoney) return;
        if (string.IsNullOrWhiteSpace(value))
        {
            Write(() => MarginPercentInput = string.Empty);
            return;
        }
        if (!DecimalInput.TryParse(value, out var price)) return;
        if (_calculator.DeriveMarginPercent(_totalUnitCost, price, _formula) is not { } margin) return;
        Write(() => MarginPercentInput = margin.ToString("0.##"));
    }

    /// <summary>
    /// Only the switch to not-loading acts, and only when a recalculation was put off. The flag is
    /// cleared before the run starts, so a second change runs nothing more.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        if (value || !_recalculationDeferred) return;
        _recalculationDeferred = false;
        Track(RecalculateAsync());
    }

    /// <summary>
    /// Read-only gates editing, line reordering, every action command and the signer texts, so all
    /// of them are re-evaluated together.
    /// </summary>
    partial void OnIsReadOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsEditable));
        foreach (var line in Lines)
            line.RefreshCanReorder();
        UpdateToCurrentPricesCommand.NotifyCanExecuteChanged();
        UpdateFromSystemCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        PublishCommand.NotifyCanExecuteChanged();
        UpdateUsersCommand.NotifyCanExecuteChanged();
        RestoreCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PreparedByText));
        OnPropertyChanged(nameof(ApprovedByText));
    }

    partial void OnSelectedVersionChanged(CostSheetVersionOption? value)
    {
        // A null selection, or a selection made while _settingVersion is set, does not start a
        // switch.
        if (value is null || _settingVersion) return;
        Track(SwitchToVersionAsync(value));
    }
}
