/*
 * Shows an organization's product categories as a searchable, sortable list and lets permitted
 * users add, rename, activate or deactivate, and delete them. InitializeAsync must run first: it
 * fills the sort options, loads every category into a private master list, and builds the bound
 * Categories collection from it. Each search or sort change rebuilds that collection from the
 * master list. Every command requires the "catalog.manage" permission, saves through the category
 * repository, updates the in-memory state, and then writes an audit entry.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Nomenclators;

public partial class ProductCategoriesViewModel : ObservableObject
{
    private readonly ICategoryRepository _categoryRepo;
    private readonly IProductRepository _productRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public ProductCategoriesViewModel(
        ICategoryRepository categoryRepo,
        IProductRepository productRepo,
        IDialogService dialogService,
        ISessionService session,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _categoryRepo = categoryRepo;
        _productRepo = productRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    public ObservableCollection<Category> Categories { get; }
        = [];

    public ObservableCollection<SortOption> SortOptions { get; } = [];

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// Master list of every loaded category, whatever the search. Categories is only a filtered,
    /// sorted copy of it, so Add and Delete update this list and re-filter rather than reloading
    /// from the repository.
    /// </summary>
    private List<Category> _all = [];

    public async Task InitializeAsync()
    {
        // Clearing first stops repeated InitializeAsync calls from duplicating the options.
        // Setting SelectedSort below fires OnSelectedSortChanged, so Filter runs once against the
        // previous contents of _all before the load finishes.
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SelectedSort = SortOptions[0];

        var categories = await _categoryRepo.GetAllAsync(_session.OrganizationId, true);
        _all = categories.ToList();
        Filter();
    }

    partial void OnSearchTextChanged(string value) => Filter();
    partial void OnSelectedSortChanged(SortOption? value) => Filter();

    private void Filter()
    {
        // Blank or whitespace-only search text keeps every category. Otherwise the match is a
        // case-insensitive substring of Name, so "ele" matches "Electronics".
        var filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(c => c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // The sort key is always Name, and only the option's Descending flag matters. With no
        // selected option the list sorts ascending.
        filtered = SelectedSort?.Descending ?? false
            ? filtered.OrderByDescending(c => c.Name)
            : filtered.OrderBy(c => c.Name);

        // Clears and refills the existing collection instead of replacing it, so anything bound to
        // the Categories instance sees the new contents.
        Categories.Clear();
        foreach (var category in filtered)
        {
            Categories.Add(category);
        }
    }

    public bool HasCatalogManage => _session.Can("catalog.manage");

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Add()
    {
        // Repeats the CanExecute permission check, so calling the method directly without the
        // permission does nothing.
        if (!HasCatalogManage)
        {
            return;
        }

        var result = await _dialogService.ShowSimpleNameDialogAsync(_loc.Get("Str_Products_AddCategory"), _loc.Get("Str_Products_Name"));
        // A null result means the dialog was dismissed, and nothing is saved or logged.
        if (result is null)
        {
            return;
        }

        var category = new Category
        {
            OrganizationId = _session.OrganizationId,
            Name = result.Name
        };
        await _categoryRepo.SaveAsync(category);
        // The new category is added to the master list and then put through Filter. It appears
        // only if it matches the current search, placed by the current sort.
        _all.Add(category);
        Filter();

        await _auditLogger.LogAsync(
            action: "category.created",
            category: AuditCategory.Data,
            summary: string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorCreated"), _loc.Get("Str_Products_Category"), category.Name),
            entityType: "Category",
            entityId: category.Id);
    }

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Edit(Category category)
    {
        if (!HasCatalogManage)
        {
            return;
        }

        var result = await _dialogService.ShowSimpleNameDialogAsync(_loc.Get("Str_Products_EditCategory"), _loc.Get("Str_Products_Name"), existingName: category.Name);
        if (result is null)
        {
            return;
        }

        // Renames the same instance held in both lists. There is no re-filter, so the category
        // keeps its position even if the new name no longer matches the search or the sort order.
        category.Name = result.Name;
        await _categoryRepo.SaveAsync(category);

        Refresh(category);

        await _auditLogger.LogAsync(
            action: "category.edited",
            category: AuditCategory.Data,
            summary: string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorEdited"), _loc.Get("Str_Products_Category"), category.Name),
            entityType: "Category",
            entityId: category.Id);
    }

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task ToggleActive(Category category)
    {
        if (!HasCatalogManage)
        {
            return;
        }

        // Both keys are chosen from the state before the flip. Deactivating an active category is
        // shown as destructive.
        var key = category.Active
            ? "Str_Nomenclators_ConfirmDeactivateTitle"
            : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = category.Active
            ? "Str_Nomenclators_ConfirmDeactivateMessage"
            : "Str_Nomenclators_ConfirmActivateMessage";

        if (!await _dialogService.ConfirmAsync(_loc.Get(key), _loc.Get(messageKey), _loc.Get("Str_Common_Confirm"), destructive: category.Active))
        {
            return;
        }

        category.Active = !category.Active;
        await _categoryRepo.SaveAsync(category);
        Refresh(category);

        // Active has already been flipped here, so the event reflects the new state: a category
        // that was active is logged as "category.deactivated".
        var eventCode = category.Active ? "category.activated" : "category.deactivated";
        var description = string.Format(
            CultureInfo.CurrentCulture,
            _loc.Get(category.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"),
            _loc.Get("Str_Products_Category"),
            category.Name);
        await _auditLogger.LogAsync(eventCode, AuditCategory.Data, description, entityType: "Category", entityId: category.Id);
    }

    /// <summary>
    /// Removes the same instance and inserts it again at the same index so the collection raises
    /// change notifications and bound views redraw the item. A category that is filtered out of the
    /// view returns early.
    /// </summary>
    private void Refresh(Category category)
    {
        var index = Categories.IndexOf(category);
        if (index < 0)
        {
            return;
        }

        Categories.RemoveAt(index);
        Categories.Insert(index, category);
    }

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Delete(Category category)
    {
        if (!HasCatalogManage)
        {
            return;
        }

        // Deletion is refused while any product in the organization still has this category's Id
        // as its CategoryId, which is checked by scanning the full product list.
        var allProducts = await _productRepo.GetAllAsync(_session.OrganizationId, true);
        if (allProducts.Any(p => p.CategoryId == category.Id))
        {
            await _dialogService.AlertAsync(_loc.Get("Str_Nomenclators_CannotDeleteTitle"), _loc.Get("Str_Nomenclators_CannotDeleteProductsMessage"), _loc.Get("Str_Common_Understood"));
            return;
        }

        if (!await _dialogService.ConfirmAsync(_loc.Get("Str_Nomenclators_ConfirmDeleteTitle"), _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"), _loc.Get("Str_Common_Delete"), destructive: true))
        {
            return;
        }

        // After the repository delete, the category leaves the master list and the view is
        // rebuilt. The audit entry still reads Name and Id from the in-memory object.
        await _categoryRepo.DeleteAsync(category.Id);
        _all.Remove(category);
        Filter();

        await _auditLogger.LogAsync(
            action: "category.deleted",
            category: AuditCategory.Data,
            summary: string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorDeleted"), _loc.Get("Str_Products_Category"), category.Name),
            entityType: "Category",
            entityId: category.Id);
    }
}
