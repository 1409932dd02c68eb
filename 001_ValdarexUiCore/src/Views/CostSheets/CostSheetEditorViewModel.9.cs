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
    /// <summary>
    /// The sheet kind drives tab visibility, complement and expense displays, and publish or update
    /// availability, so each dependent computed property is re-raised here and UpdateUsersCommand
    /// re-checks whether it can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplement))]
    [NotifyPropertyChangedFor(nameof(IsExpenses))]
    [NotifyPropertyChangedFor(nameof(IsProductSheet))]
    [NotifyPropertyChangedFor(nameof(ShowSheetTab))]
    [NotifyPropertyChangedFor(nameof(ShowExpensesTab))]
    [NotifyPropertyChangedFor(nameof(ShowMaterialTab))]
    [NotifyPropertyChangedFor(nameof(ShowSalaryTab))]
    [NotifyPropertyChangedFor(nameof(CanShowPublish))]
    [NotifyPropertyChangedFor(nameof(ComplementCostText))]
    [NotifyPropertyChangedFor(nameof(HasComplementUsers))]
    [NotifyPropertyChangedFor(nameof(CanShowUpdateUsers))]
    [NotifyPropertyChangedFor(nameof(CanAddCommonExpenses))]
    [NotifyPropertyChangedFor(nameof(CanExtractExpenses))]
    [NotifyCanExecuteChangedFor(nameof(UpdateUsersCommand))]
    public partial CostSheetKind Kind { get; set; }

    [ObservableProperty]
    public partial string ExpensesMonthlyText { get; set; } = "0";

    [ObservableProperty]
    public partial string ExpensesPerUnitLabel { get; set; } = AppTerms.ExpensesPerUnitLabel();

    /// <summary>
    /// The user count feeds both the in-use text and whether updating users is offered, so the
    /// command's CanExecute is re-evaluated on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasComplementUsers))]
    [NotifyPropertyChangedFor(nameof(ComplementInUseText))]
    [NotifyPropertyChangedFor(nameof(CanShowUpdateUsers))]
    [NotifyCanExecuteChangedFor(nameof(UpdateUsersCommand))]
    public partial int ComplementUsers { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotGuided))]
    public partial bool IsGuided { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTabBody))]
    public partial bool IsGuidedBasics { get; set; }

    [ObservableProperty]
    public partial CostSheetMaterialOption? NewMaterial { get; set; }

    [ObservableProperty]
    public partial string ProductCode { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ProductUnitText { get; set; } = "1";

    [ObservableProperty]
    public partial string ProductSalePriceText { get; set; } = "0,00";

    [ObservableProperty]
    public partial string VolumeOriginText { get; set; } = "0";

    [ObservableProperty]
    public partial bool IsVolumeAdjusted { get; set; }

    [ObservableProperty]
    public partial bool VolumeNeedsEstimate { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SystemUpdatesText))]
    public partial bool HasSystemUpdates { get; set; }

    [ObservableProperty]
    public partial bool VolumeNeedsReview { get; set; }

    [ObservableProperty]
    public partial CostSheetTab CurrentTab { get; set; }

    /// <summary>
    /// The folded and expanded flags are two views of one state, so folding also notifies
    /// IsGeneralDataExpanded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeneralDataExpanded))]
    public partial bool IsGeneralDataFolded { get; set; }

    [ObservableProperty]
    public partial bool MissingExpanded { get; set; }

    [ObservableProperty]
    public partial string LaborSubtotalText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string VacationsText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string LaborTotalText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial SigningUser? SelectedPreparedBy { get; set; }

    [ObservableProperty]
    public partial SigningUser? SelectedApprovedBy { get; set; }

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
        UpdatePricesFromPurchasesCommand.NotifyCanExecuteChanged();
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
