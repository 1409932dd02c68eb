/*
 * Keeps the supplier list for the session's organization. InitializeAsync loads every supplier
 * into a private master list, and Filter rebuilds the visible Suppliers collection from it
 * whenever the search text or sort option changes. The Add, Edit, ToggleActive and Delete commands
 * each recheck the purchasing.create permission and ask the user through the dialog service. They
 * then save through the repository, update the lists and write an audit entry. Added or deleted
 * suppliers change the master list and rerun Filter, while edited or toggled suppliers are updated
 * in place, so only their visible slot is replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;

namespace Valdarex.Ui.Core.Views.Nomenclators;

/// <summary>Nomenclador de proveedores: por
/// organización, búsqueda + ordenamiento, alta/edición (diálogo AddQuickItem),
/// activar/desactivar y eliminar. Permiso <c>purchasing.create</c>.</summary>
public partial class SuppliersViewModel : ObservableObject
{
    private readonly ISupplierRepository _supplierRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    [ObservableProperty] private string _searchText;
    [ObservableProperty] private SortOption? _selectedSort;
    /// <summary>
    /// Unfiltered master list that Filter reads; Add and Delete change it directly, and it starts
    /// empty so a Filter before InitializeAsync shows nothing.
    /// </summary>
    private List<Supplier> _all;

    public SuppliersViewModel(ISupplierRepository supplierRepo, IDialogService dialogService,
        ISessionService session, IAuditLogger auditLogger, ILocalizationService loc)
    {
        _supplierRepo = supplierRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
        // Assigned through the field, not the generated property, so OnSearchTextChanged does not
        // run during construction.
        _searchText = string.Empty;
        _all = new List<Supplier>();
        Suppliers = new ObservableCollection<Supplier>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    /// <summary>Proveedores ya buscados y ordenados para mostrar.</summary>
    public ObservableCollection<Supplier> Suppliers { get; }

    /// <summary>Ordenadores disponibles por nombre.</summary>
    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>Carga las opciones de orden y la lista de la organización actual.</summary>
    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        // Setting the property runs OnSelectedSortChanged, which filters the old master list
        // (empty on a first call); the load below filters again with fresh data.
        SelectedSort = SortOptions[0];

        // includeInactive keeps deactivated suppliers in the list so ToggleActive can reactivate
        // them; ConfigureAwait(true) resumes on the captured context before the bound collections
        // are touched.
        var list = await _supplierRepo.GetAllAsync(_session.OrganizationId, includeInactive: true).ConfigureAwait(true);
        _all = list.ToList();
        Filter();
    }

    /// <summary>Aplica búsqueda (nombre/descripción) y orden, y llena
    /// <see cref="Suppliers"/>.</summary>
    private void Filter()
    {
        // Whitespace-only search shows everything; otherwise a supplier matches if Name or
        // Description contains the text ignoring case, and a null Description never matches. For
        // example, "acme" matches the name "ACME Ltd".
        IEnumerable<Supplier> view = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(s => s.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || (s.Description?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));

        // Only the Descending flag of the sort option is read, so ordering is always by Name; a
        // null selection sorts ascending.
        view = SelectedSort?.Descending == true
            ? view.OrderByDescending(s => s.Name)
            : view.OrderBy(s => s.Name);

        // Clearing and re-adding raises a reset and then one add notification per supplier.
        Suppliers.Clear();
        foreach (var s in view)
        {
            Suppliers.Add(s);
        }
    }

    /// <summary>Re-filtra al cambiar el texto de búsqueda.</summary>
    partial void OnSearchTextChanged(string value) => Filter();

    /// <summary>Re-filtra al cambiar el ordenador.</summary>
    partial void OnSelectedSortChanged(SortOption? value) => Filter();

    /// <summary>True si la administración de proveedores está permitida.</summary>
    public bool HasPurchasingCreate => _session.Can("purchasing.create");

    /// <summary>Da de alta un proveedor con nombre y descripción opcional.</summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task Add()
    {
        // Repeats the CanExecute condition so a direct call without the permission does nothing.
        if (!HasPurchasingCreate)
            return;

        var result = await _dialogService.ShowSimpleNameDialogAsync(
            _loc.Get("Str_Suppliers_Add"), _loc.Get("Str_Products_Name"), null,
            _loc.Get("Str_Suppliers_Description"), null).ConfigureAwait(true);
        // A null dialog result ends the command before anything is saved or logged.
        if (result is null)
            return;

        // Blank turns an empty or whitespace description into null and trims any other text.
        var sup = new Supplier
        {
            OrganizationId = _session.OrganizationId,
            Name = result.Name,
            Description = Blank(result.Secondary),
        };
        await _supplierRepo.SaveAsync(sup).ConfigureAwait(true);
        // Appended only after the save succeeds; Filter then places it by the current search and
        // sort, so it stays hidden if it does not match the search text.
        _all.Add(sup);
        Filter();
        // Logged last, so a failed save leaves both lists and the audit log unchanged.
        await _auditLogger.LogAsync("supplier.created", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_NomenclatorCreated"), _loc.Get("Str_Nav_Suppliers"), sup.Name),
            entityType: "Supplier", entityId: sup.Id).ConfigureAwait(true);
    }

    /// <summary>Edita nombre y descripción de un proveedor.</summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task Edit(Supplier supplier)
    {
        if (!HasPurchasingCreate)
            return;

        var result = await _dialogService.ShowSimpleNameDialogAsync(
            _loc.Get("Str_Suppliers_Edit"), _loc.Get("Str_Products_Name"), supplier.Name,
            _loc.Get("Str_Suppliers_Description"), supplier.Description).ConfigureAwait(true);
        if (result is null)
            return;

        // The instance is the same object held in the master list and in Suppliers, so changing it
        // in place updates both without re-adding it.
        supplier.Name = result.Name;
        supplier.Description = Blank(result.Secondary);
        supplier.UpdatedAt = DateTime.UtcNow;
        await _supplierRepo.SaveAsync(supplier).ConfigureAwait(true);
        Refresh(supplier);
        await _auditLogger.LogAsync("supplier.edited", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_NomenclatorEdited"), _loc.Get("Str_Nav_Suppliers"), supplier.Name),
            entityType: "Supplier", entityId: supplier.Id).ConfigureAwait(true);
    }

    /// <summary>Activa o desactiva un proveedor, previa confirmación.</summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task ToggleActive(Supplier supplier)
    {
        if (!HasPurchasingCreate)
            return;
        // Dialog keys are picked from the state before the toggle.
        var titleKey = supplier.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var msgKey = supplier.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        if (!await _dialogService.ConfirmAsync(
                _loc.Get(titleKey), _loc.Get(msgKey),
                _loc.Get("Str_Common_Confirm"), supplier.Active).ConfigureAwait(true))
            return;

        // The flip happens only after confirmation; the audit action and message below read the
        // new state, so deactivating logs supplier.deactivated.
        supplier.Active = !supplier.Active;
        supplier.UpdatedAt = DateTime.UtcNow;
        await _supplierRepo.SaveAsync(supplier).ConfigureAwait(true);
        Refresh(supplier);
        await _auditLogger.LogAsync(supplier.Active ? "supplier.activated" : "supplier.deactivated",
            AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get(supplier.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"),
                _loc.Get("Str_Nav_Suppliers"), supplier.Name),
            entityType: "Supplier", entityId: supplier.Id).ConfigureAwait(true);
    }

    /// <summary>Reemplaza la instancia editada en la colección visible.</summary>
    private void Refresh(Supplier supplier)
    {
        // Looks the instance up by IndexOf; a supplier not currently shown, for example one hidden
        // by the search, is skipped.
        var index = Suppliers.IndexOf(supplier);
        if (index < 0)
            return;
        // Removing and reinserting at the same index raises collection changes so bound rows
        // redraw with the new values; the row keeps its position even if a renamed supplier would
        // now sort elsewhere, until the next Filter.
        Suppliers.RemoveAt(index);
        Suppliers.Insert(index, supplier);
    }

    /// <summary>
    /// Elimina el proveedor si no está en uso, previa confirmación. Si ya
    /// está en uso, se le indica al usuario usar Desactivar en su lugar.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task Delete(Supplier supplier)
    {
        if (!HasPurchasingCreate)
            return;

        // The in-use check runs before any confirmation, so a supplier in use only gets the alert
        // and is never deleted.
        if (await _supplierRepo.IsInUseAsync(supplier.Id).ConfigureAwait(true))
        {
            await _dialogService.AlertAsync(
                _loc.Get("Str_Nomenclators_CannotDeleteTitle"),
                _loc.Get("Str_Nomenclators_CannotDeleteSupplierMessage"),
                _loc.Get("Str_Common_Understood")).ConfigureAwait(true);
            return;
        }

        if (!await _dialogService.ConfirmAsync(
                _loc.Get("Str_Nomenclators_ConfirmDeleteTitle"), _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
                _loc.Get("Str_Common_Delete"), true).ConfigureAwait(true))
            return;

        // Deletes by Id, then removes the same instance from the master list and re-filters; the
        // audit entry below still reads the name from the in-memory object.
        await _supplierRepo.DeleteAsync(supplier.Id).ConfigureAwait(true);
        _all.Remove(supplier);
        Filter();
        await _auditLogger.LogAsync("supplier.deleted", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Audit_NomenclatorDeleted"), _loc.Get("Str_Nav_Suppliers"), supplier.Name),
            entityType: "Supplier", entityId: supplier.Id).ConfigureAwait(true);
    }

    /// <summary>Devuelve null si está vacío/espacios; en otro caso recortado.</summary>
    private static string? Blank(string? text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
