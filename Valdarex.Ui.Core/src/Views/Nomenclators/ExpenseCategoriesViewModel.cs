/*
 * Lists an organization's expense categories, inactive ones included, with a name search and a
 * sort, and lets users holding expenses.manage add, rename, activate or deactivate, and delete
 * them. _all holds the full loaded list, and ExpenseCategories is the filtered, sorted view that
 * Filter rebuilds whenever the search text, the sort or _all changes. Each changing command saves
 * through the repository, updates the in-memory lists, and then writes an audit entry.
 * InitializeAsync must run before use to fill the sort options and load the data.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Valdarex.Ui.Core.Views.Nomenclators;

public partial class ExpenseCategoriesViewModel : ObservableObject
{
    private readonly IExpenseCategoryRepository _expenseCategoryRepo;
    private readonly IExpenseRepository _expenseRepo;
    private readonly IDialogService _dialogs;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _searchText;
    [ObservableProperty]
    private SortOption _selectedSort;

    public ObservableCollection<ExpenseCategory> ExpenseCategories { get; }
    public ObservableCollection<SortOption> SortOptions { get; }
    /// <summary>
    /// Master list of everything loaded. Commands edit it directly, so no reload from the
    /// repository is needed after a change.
    /// </summary>
    private List<ExpenseCategory> _all;

    public ExpenseCategoriesViewModel(IExpenseCategoryRepository expenseCategoryRepo, IExpenseRepository expenseRepo,
        IDialogService dialogService, ISessionService session, IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _expenseCategoryRepo = expenseCategoryRepo;
        _expenseRepo = expenseRepo;
        _dialogs = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
        _searchText = string.Empty;
        _all = [];
        ExpenseCategories = new ObservableCollection<ExpenseCategory>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        // Setting SelectedSort already triggers Filter through OnSelectedSortChanged, at a point
        // where _all is still empty; Filter runs again once the data is loaded.
        SelectedSort = SortOptions[0];

        var items = await _expenseCategoryRepo.GetAllAsync(_session.OrganizationId, includeInactive: true);
        _all = items.ToList();
        Filter();
    }

    private void Filter()
    {
        // A blank search shows all categories. Otherwise the match is a case-insensitive
        // substring, so "fuel" matches "Fuel costs".
        IEnumerable<ExpenseCategory> filtered =
            string.IsNullOrWhiteSpace(SearchText)
                ? _all
                : _all.Where(c => c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // Filter reads only the Descending flag, and a null SelectedSort sorts ascending by name.
        filtered = SelectedSort?.Descending == true
            ? filtered.OrderByDescending(c => c.Name)
            : filtered.OrderBy(c => c.Name);

        // The view is cleared and refilled in full rather than updated item by item.
        ExpenseCategories.Clear();
        foreach (var item in filtered)
            ExpenseCategories.Add(item);
    }

    /// <summary>
    /// Evaluated on every access. Each command also repeats this check inside its body, so it holds
    /// even when a command is executed without consulting CanExecute.
    /// </summary>
    public bool HasExpensesManage => _session.Can("expenses.manage");

    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task Add()
    {
        if (!HasExpensesManage) return;

        var result = await _dialogs.ShowSimpleNameDialogAsync(
            _loc.Get("Str_Settings_AddExpenseCategory"), _loc.Get("Str_Products_Name"));
        // A null result means the dialog was cancelled, and nothing is created.
        if (result is null) return;

        var category = new ExpenseCategory
        {
            OrganizationId = _session.OrganizationId,
            Name = result.Name
        };
        await _expenseCategoryRepo.SaveAsync(category);
        // Added to _all only after the save. Filter then places the new category by the current
        // search and sort, and hides it if it does not match the search.
        _all.Add(category);
        Filter();
        await _auditLogger.LogAsync("expense_category.created", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorCreated"),
                _loc.Get("Str_Products_ExpenseCategory"), category.Name),
            entityType: nameof(ExpenseCategory), entityId: category.Id);
    }

    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task Edit(ExpenseCategory category)
    {
        if (!HasExpensesManage) return;

        var result = await _dialogs.ShowSimpleNameDialogAsync(
            _loc.Get("Str_Settings_EditExpenseCategory"), _loc.Get("Str_Products_Name"), existingName: category.Name);
        if (result is null) return;

        category.Name = result.Name;
        await _expenseCategoryRepo.SaveAsync(category);
        // Refresh keeps the item at its current position, even when the new name would sort
        // elsewhere, until the next Filter.
        Refresh(category);
        await _auditLogger.LogAsync("expense_category.edited", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorEdited"),
                _loc.Get("Str_Products_ExpenseCategory"), category.Name),
            entityType: nameof(ExpenseCategory), entityId: category.Id);
    }

    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task ToggleActive(ExpenseCategory category)
    {
        if (!HasExpensesManage) return;

        var titleKey = category.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = category.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        if (!await _dialogs.ConfirmAsync(_loc.Get(titleKey), _loc.Get(messageKey),
                _loc.Get("Str_Common_Confirm"), destructive: category.Active)) return;

        // The flag is flipped in memory before the save, and the audit event and message below are
        // chosen from this new value.
        category.Active = !category.Active;
        await _expenseCategoryRepo.SaveAsync(category);
        Refresh(category);
        await _auditLogger.LogAsync(category.Active ? "expense_category.activated" : "expense_category.deactivated",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get(category.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"),
                _loc.Get("Str_Products_ExpenseCategory"), category.Name),
            entityType: nameof(ExpenseCategory), entityId: category.Id);
    }

    /// <summary>
    /// Removing and reinserting the same object at the same index raises collection changes, which
    /// makes the list redraw that item. A category that is not in the filtered view is left alone.
    /// </summary>
    private void Refresh(ExpenseCategory category)
    {
        var index = ExpenseCategories.IndexOf(category);
        if (index < 0) return;
        ExpenseCategories.RemoveAt(index);
        ExpenseCategories.Insert(index, category);
    }

    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task Delete(ExpenseCategory category)
    {
        if (!HasExpensesManage) return;

        // Fetches this category's expenses over the full date range. If any exist, the delete is
        // refused with an alert and nothing changes.
        var all = await _expenseRepo.GetByDateRangeAsync(
            _session.OrganizationId, DateTime.MinValue, DateTime.MaxValue, categoryId: category.Id);
        if (all.Count > 0)
        {
            await _dialogs.AlertAsync(
                _loc.Get("Str_Nomenclators_CannotDeleteTitle"),
                _loc.Get("Str_Nomenclators_CannotDeleteExpensesMessage"),
                _loc.Get("Str_Common_Understood"));
            return;
        }

        if (!await _dialogs.ConfirmAsync(
                _loc.Get("Str_Nomenclators_ConfirmDeleteTitle"),
                _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
                _loc.Get("Str_Common_Delete"), destructive: true)) return;

        await _expenseCategoryRepo.DeleteAsync(category.Id);
        // Removed from _all by reference, then the view is rebuilt.
        _all.Remove(category);
        Filter();
        // The audit message uses the category's name, which is still held in memory after the
        // delete.
        await _auditLogger.LogAsync("expense_category.deleted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorDeleted"),
                _loc.Get("Str_Products_ExpenseCategory"), category.Name),
            entityType: nameof(ExpenseCategory), entityId: category.Id);
    }

    /// <summary>
    /// Every change to the search text refilters the whole list.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Filter();
    partial void OnSelectedSortChanged(SortOption value) => Filter();
}
