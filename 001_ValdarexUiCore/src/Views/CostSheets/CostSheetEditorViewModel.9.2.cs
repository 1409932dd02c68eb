using Valdarex.Recipes.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// ViewModel del editor de hoja de costos.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    [ObservableProperty] private string _productUnitText = "0";

    [ObservableProperty] private string _productCode = string.Empty;

    [ObservableProperty] private string _capacityUtilizationInput = string.Empty;

    [ObservableProperty] private string _vacationPercentInput = string.Empty;

    [ObservableProperty] private string _productionOverheadPercentInput = string.Empty;

    [ObservableProperty] private string _adminOverheadPercentInput = string.Empty;

    [ObservableProperty] private string _distributionOverheadPercentInput = string.Empty;

    [ObservableProperty] private string _overheadSalarySharePercentInput = string.Empty;

    [ObservableProperty] private string _payrollTaxPercentInput = string.Empty;

    [ObservableProperty] private string _salesTaxPercentInput = string.Empty;

    [ObservableProperty] private string _adjustedUnitPriceInput = string.Empty;

    [ObservableProperty] private string _referencePrices = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnpublishedChanges))]
    private string _unpublishedSummary = string.Empty;

    [ObservableProperty] private bool _laborNotApplicable;

    [ObservableProperty] private bool _expensesNotApplicable;

    [ObservableProperty] private bool _fuelNotApplicable;

    [ObservableProperty] private bool _energyNotApplicable;

    [ObservableProperty] private bool _waterNotApplicable;

    [ObservableProperty] private bool _silencedExpanded;

    [ObservableProperty] private string _adjustedSuggestionText = string.Empty;

    [ObservableProperty] private string _adjustedRealMarginText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseSuggestion))]
    private bool _hasAdjustedSuggestion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsComplement))]
    [NotifyPropertyChangedFor(nameof(IsProductSheet))]
    [NotifyPropertyChangedFor(nameof(ShowSheetTab))]
    [NotifyPropertyChangedFor(nameof(ShowExpensesTab))]
    [NotifyPropertyChangedFor(nameof(CanShowPublish))]
    [NotifyPropertyChangedFor(nameof(ComplementCostText))]
    private CostSheetKind _kind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasComplementUsers))]
    [NotifyPropertyChangedFor(nameof(ComplementInUseText))]
    private int _complementUsers;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotGuided))]
    private bool _isGuided;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTabBody))]
    private bool _isGuidedBasics;

    [ObservableProperty] private bool _canCopyExpenses;

    [ObservableProperty] private string _copyExpensesText = string.Empty;

    [ObservableProperty] private CostSheetMaterialOption? _newMaterial;
}
