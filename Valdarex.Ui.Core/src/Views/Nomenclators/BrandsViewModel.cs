/*
 * Shows the current organization's brands as a searchable list sorted by name, and lets users with
 * the catalog.manage permission add, rename, activate or deactivate, and delete them.
 * InitializeAsync must run first: it fills the sort choices and loads every brand into _all.
 * Filter then rebuilds the bound Brands list from _all, using the search text and sort direction.
 * Each command saves through the repository, then updates the local list and writes an audit entry
 * after the save succeeds.
 */
using System.Collections.ObjectModel;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Nomenclators;

public partial class BrandsViewModel(
    IBrandRepository brandRepo,
    IProductRepository productRepo,
    IDialogService dialogService,
    ISessionService session,
    IAuditLogger auditLogger,
    ILocalizationService loc) : ObservableObject
{
    /// <summary>
    /// Bound projection of _all; only Filter and Refresh change it, so edits made directly here are
    /// lost on the next filter pass.
    /// </summary>
    public ObservableCollection<Brand> Brands { get; } = [];

    /// <summary>Sort options — name in both directions.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    [ObservableProperty]
#pragma warning disable MVVMTK0045
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// Master list that searching and sorting start from; Add and Delete keep it in step with the
    /// repository, while edits change the same Brand instances in place.
    /// </summary>
    private List<Brand> _all = [];

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        // Setting this raises OnSelectedSortChanged, which runs Filter before the brands are
        // loaded. It assumes AddBoth added at least one option.
        SelectedSort = SortOptions[0];
        var brands = await brandRepo.GetAllAsync(session.OrganizationId, true);
        _all = brands.ToList();
        Filter();
    }

    partial void OnSearchTextChanged(string value) => Filter();
    private void Filter()
    {
        // Matches a case-insensitive substring, so "ac" keeps "Acme" and "Pacific". Empty or
        // whitespace-only text keeps everything.
        IEnumerable<Brand> filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(b => b.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // With no sort selected, the list falls back to ascending order.
        filtered = SelectedSort?.Descending == true
            ? filtered.OrderByDescending(b => b.Name)
            : filtered.OrderBy(b => b.Name);

        // Rebuilds the list item by item, so the view gets one change notification per brand.
        Brands.Clear();
        foreach (var brand in filtered)
            Brands.Add(brand);
    }

    partial void OnSelectedSortChanged(SortOption? value) => Filter();

    /// <summary>The Brands nomenclator is editable only with the manage permission.</summary>
    public bool HasCatalogManage => session.Can("catalog.manage");

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Add()
    {
        // Checked again here because the command's CanExecute is only re-read when the command is
        // re-queried.
        if (!HasCatalogManage) return;
        var result = await dialogService.ShowSimpleNameDialogAsync(loc.Get("Str_Products_AddBrand"), loc.Get("Str_Products_Name"));
        if (result is null) return;

        var brand = new Brand { OrganizationId = session.OrganizationId, Name = result.Name };
        await brandRepo.SaveAsync(brand);
        // The new brand goes into the master list and appears only if it matches the current
        // search.
        _all.Add(brand);
        Filter();
        await auditLogger.LogAsync("brand.created", AuditCategory.Data, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get("Str_Audit_NomenclatorCreated"), loc.Get("Str_Products_Brand"), brand.Name),
            nameof(Brand), brand.Id);
    }

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Edit(Brand brand)
    {
        if (!HasCatalogManage) return;
        var result = await dialogService.ShowSimpleNameDialogAsync(loc.Get("Str_Products_EditBrand"), loc.Get("Str_Products_Name"), brand.Name);
        if (result is null) return;

        brand.Name = result.Name;
        await brandRepo.SaveAsync(brand);
        // The row keeps its position, so a renamed brand is not re-sorted or re-checked against
        // the search until Filter runs again.
        Refresh(brand);
        await auditLogger.LogAsync("brand.edited", AuditCategory.Data, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get("Str_Audit_NomenclatorEdited"), loc.Get("Str_Products_Brand"), brand.Name),
            nameof(Brand), brand.Id);
    }

    /// <summary>Toggles active after confirmation.</summary>
    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task ToggleActive(Brand brand)
    {
        if (!HasCatalogManage) return;
        var titleKey = brand.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = brand.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        // The dialog is marked destructive only when deactivating an active brand.
        if (!await dialogService.ConfirmAsync(loc.Get(titleKey), loc.Get(messageKey), loc.Get("Str_Common_Confirm"), destructive: brand.Active)) return;
        brand.Active = !brand.Active;
        await brandRepo.SaveAsync(brand);
        Refresh(brand);
        // Runs after the flip, so brand.Active already holds the new state when the event name and
        // message are chosen.
        await auditLogger.LogAsync(brand.Active ? "brand.activated" : "brand.deactivated", AuditCategory.Data, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get(brand.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"), loc.Get("Str_Products_Brand"), brand.Name),
            nameof(Brand), brand.Id);
    }

    /// <summary>Re-inserts a mutated <see cref="Brand"/> so its row refreshes.</summary>
    private void Refresh(Brand brand)
    {
        // If the brand is filtered out of the visible list, nothing is refreshed.
        var index = Brands.IndexOf(brand);
        if (index < 0) return;
        // Removing and reinserting the item makes the collection notify, so the bound row redraws
        // with the changed fields.
        Brands.RemoveAt(index);
        Brands.Insert(index, brand);
    }

    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Delete(Brand brand)
    {
        if (!HasCatalogManage) return;
        // Loads the organization's products and blocks the delete if any of them refers to this
        // brand's Id.
        var products = await productRepo.GetAllAsync(session.OrganizationId, true);
        if (products.Any(p => p.BrandId == brand.Id))
        {
            await dialogService.AlertAsync(loc.Get("Str_Nomenclators_CannotDeleteTitle"), loc.Get("Str_Nomenclators_CannotDeleteProductsMessage"), loc.Get("Str_Common_Understood"));
            return;
        }

        if (!await dialogService.ConfirmAsync(loc.Get("Str_Nomenclators_ConfirmDeleteTitle"), loc.Get("Str_Nomenclators_ConfirmDeleteMessage"), loc.Get("Str_Common_Delete"), destructive: true))
            return;

        await brandRepo.DeleteAsync(brand.Id);
        // Removed from the master list only after the repository delete completes.
        _all.Remove(brand);
        Filter();
        await auditLogger.LogAsync("brand.deleted", AuditCategory.Data, string.Format(System.Globalization.CultureInfo.CurrentCulture, loc.Get("Str_Audit_NomenclatorDeleted"), loc.Get("Str_Products_Brand"), brand.Name),
            nameof(Brand), brand.Id);
    }
}
