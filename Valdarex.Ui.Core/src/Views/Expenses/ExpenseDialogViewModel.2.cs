/*
 * Backs an expense-entry dialog. Initialize fills the currency and category lists, picks default
 * selections and records a snapshot of the form, which HasUnsavedChanges later compares against
 * the current values. Confirm checks the fields, stores an ExpenseDraft in Result and raises
 * RequestClose with true. Cancel raises it with false and does not set Result. HasUnsavedChanges
 * reports false until Initialize has run.
 */
using Valdarex.Catalog.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.POS.Entities;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;


namespace Valdarex.Ui.Core.Views.Expenses;

public partial class ExpenseDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Stays null until Initialize runs. It holds ids rather than the entities, so the tuple
    /// equality check compares values.
    /// </summary>
    private (string Description, decimal Amount, Guid? CurrencyId, Guid? CategoryId)? _snapshot;

    public ObservableCollection<Currency> Currencies { get; }
    public ObservableCollection<ExpenseCategory> Categories { get; }

    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private decimal _amount;
    [ObservableProperty] private Currency? _selectedCurrency;
    [ObservableProperty] private ExpenseCategory? _selectedCategory;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;

    public ExpenseDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        Currencies = new();
        Categories = new();
    }

    public event Action<bool>? RequestClose;

    public ExpenseDraft? Result { get; private set; }

    public void Initialize(IReadOnlyList<Currency> currencies, IReadOnlyList<ExpenseCategory> categories)
    {
        Currencies.Clear();
        foreach (var c in currencies.OrderBy(c => c.Order))
            Currencies.Add(c);
        // Prefers the currency flagged IsBase, then falls back to the lowest Order. It is null
        // when the list is empty.
        SelectedCurrency = Currencies.FirstOrDefault(c => c.IsBase) ?? Currencies.FirstOrDefault();

        Categories.Clear();
        foreach (var c in categories)
            Categories.Add(c);
        SelectedCategory = Categories.FirstOrDefault();

        // The snapshot is taken after the defaults are chosen, so the default selections do not
        // count as unsaved changes.
        _snapshot = CurrentSnapshot();
    }

    private (string Description, decimal Amount, Guid? CurrencyId, Guid? CategoryId) CurrentSnapshot()
        => (Description, Amount, SelectedCurrency?.Id, SelectedCategory?.Id);

    public bool HasUnsavedChanges => _snapshot is not null && !_snapshot.Value.Equals(CurrentSnapshot());

    [RelayCommand]
    private void Confirm()
    {
        // A zero or negative amount fails, as does any empty field. All failures show one shared
        // localized message and keep the dialog open.
        if (string.IsNullOrWhiteSpace(Description) || Amount <= 0 || SelectedCurrency == null || SelectedCategory == null)
        {
            ErrorMessage = _loc.Get("Str_Expenses_ValidationError");
            HasError = true;
            return;
        }
        // Only the stored result is trimmed, while the snapshot compares the untrimmed text.
        Result = new ExpenseDraft(Description.Trim(), Amount, SelectedCurrency.Id, SelectedCategory.Id);
        RequestClose?.Invoke(true);
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);
}
