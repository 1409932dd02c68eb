/*
 * Backs a dialog that collects one package expense (amount, currency and concept), either new or
 * editing an existing row. The caller must call Initialize before the dialog is used: it stores
 * the concept-creation delegate, fills the currency and concept lists, picks starting values and
 * takes a snapshot for unsaved-change detection. The inline concept form calls that delegate, then
 * adds and selects the new concept. Confirm validates the fields, stores Result and raises
 * RequestClose(true), while Cancel raises RequestClose(false).
 */
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Ui.Core.Views.Purchases;

public partial class PackageExpenseDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService loc;

    /// <summary>
    /// Injected by the caller (PurchaseOrderViewModel) so the dialog can create a new
    /// concept inline without depending on IPurchaseExpenseService directly (decouples
    /// the Ui.Core view from the Purchasing service graph).
    /// </summary>
    private Func<string, Task<PurchaseExpenseConcept>> _createConceptAsync = null!;

    public ObservableCollection<Currency> Currencies { get; } = new();
    public ObservableCollection<PurchaseExpenseConcept> Concepts { get; } = new();

    public PackageExpenseDialogViewModel(ILocalizationService loc)
    {
        this.loc = loc;
        // The callback calls _createConceptAsync, which is only assigned in Initialize, so the
        // inline form relies on Initialize having run first.
        ConceptForm = new InlineFormViewModel(async form =>
        {
            var concept = await _createConceptAsync(form.Name.Trim());
            Concepts.Add(concept);
            SelectedConcept = concept;
        });
    }

    public event Action<bool>? RequestClose;

    public InlineFormViewModel ConceptForm { get; }

    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private Currency? _selectedCurrency;
    [ObservableProperty] private PurchaseExpenseConcept? _selectedConcept;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public PackageExpenseDraft? Result { get; private set; }

    public void Initialize(
        IReadOnlyList<Currency> currencies,
        IReadOnlyList<PurchaseExpenseConcept> concepts,
        Func<string, Task<PurchaseExpenseConcept>> createConceptAsync,
        PackageExpenseRow? editing = null)
    {
        _createConceptAsync = createConceptAsync;

        Currencies.Clear();
        // Currencies are shown sorted by Order, while concepts keep the order the caller passed.
        foreach (var c in currencies.OrderBy(c => c.Order)) Currencies.Add(c);

        Concepts.Clear();
        foreach (var c in concepts) Concepts.Add(c);

        if (editing is not null)
        {
            Amount = editing.Amount;
            // If the edited row's currency is no longer listed, the base currency is used; a
            // missing concept stays null, so Confirm fails until the user picks one.
            SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == editing.CurrencyId)
                ?? Currencies.FirstOrDefault(c => c.IsBase);
            SelectedConcept = Concepts.FirstOrDefault(c => c.Id == editing.ConceptId);
        }
        else
        {
            Amount = 0m;
            // For a new expense, the base currency is preferred, then the first currency; with an
            // empty list both selections end up null.
            SelectedCurrency = Currencies.FirstOrDefault(c => c.IsBase) ?? Currencies.FirstOrDefault();
            SelectedConcept = Concepts.FirstOrDefault();
        }

        // The snapshot is taken after the starting values are set, so those assignments don't
        // count as user edits.
        _snapshot = CurrentSnapshot();
    }

    private (decimal amount, Guid? currencyId, Guid? conceptId) CurrentSnapshot() =>
        (Amount, SelectedCurrency?.Id, SelectedConcept?.Id);

    private (decimal amount, Guid? currencyId, Guid? conceptId)? _snapshot;
    /// <summary>
    /// This is false before Initialize. Tuple values are compared, so changing Amount from 10 to 12
    /// and back to 10 reports no change.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot.HasValue && !_snapshot.Value.Equals(CurrentSnapshot());

    [RelayCommand]
    private void Confirm()
    {
        // A zero or negative amount fails here; Result keeps its earlier value and the dialog
        // stays open with the error shown.
        if (Amount <= 0 || SelectedCurrency is null || SelectedConcept is null)
        {
            ErrorMessage = loc.Get("Str_Purchases_ExpenseValidationError");
            HasError = true;
            return;
        }
        Result = new PackageExpenseDraft(SelectedConcept.Id, Amount, SelectedCurrency.Id);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
