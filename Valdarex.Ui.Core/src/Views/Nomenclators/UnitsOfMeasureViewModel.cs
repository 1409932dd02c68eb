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

/// <summary>
/// Manages the units-of-measure nomenclator view. Provides search filtering, catalog-manage-gated
/// add/edit/toggle/delete operations, and per-action audit logging.
/// </summary>
public partial class UnitsOfMeasureViewModel : ObservableObject
{
    private readonly IUnitOfMeasureRepository _uomRepo;
    private readonly IProductRepository _productRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    /// <summary>Creates the view model and fills it lazily via <see cref="InitializeAsync"/>.</summary>
    /// <param name="uomRepo">Repository for unit-of-measure persistence.</param>
    /// <param name="productRepo">Repository for products (used to guard against deleting in-use units).</param>
    /// <param name="dialogService">Dialog service for prompts and the UoM edit dialog.</param>
    /// <param name="session">Current authenticated session (organization, permissions).</param>
    /// <param name="auditLogger">Audit logger for recording user actions.</param>
    /// <param name="loc">Localization service for resolving display strings.</param>
    public UnitsOfMeasureViewModel(IUnitOfMeasureRepository uomRepo, IProductRepository productRepo, IDialogService dialogService, ISessionService session, IAuditLogger auditLogger, ILocalizationService loc)
    {
        _uomRepo = uomRepo;
        _productRepo = productRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
        UnitsOfMeasure = [];
        SortOptions = [];
    }

    /// <summary>
    /// The currently filtered and sorted units of measure, bound to the grid.
    /// </summary>
    public ObservableCollection<UnitOfMeasure> UnitsOfMeasure { get; }

    /// <summary>Sort options offered in the sort selector: both directions per sortable field.</summary>
    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>Live search term; updating it re-filters the list immediately.</summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Currently selected sort option; defaults to "name" ascending.
    /// </summary>
    [ObservableProperty]
    private SortOption? _selectedSort;

    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedSortChanged(SortOption? value) => Filter();

    /// <summary>
    /// Loads the sort options and fetches all units of measure for the current organization.
    /// </summary>
    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SelectedSort = SortOptions[0];

        IReadOnlyList<UnitOfMeasure> all = await _uomRepo.GetAllAsync(_session.OrganizationId, true);
        _all = all.ToList();
        Filter();
    }

    private void Filter()
    {
        IEnumerable<UnitOfMeasure> filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(u => u.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        filtered = SelectedSort?.Descending == true
            ? filtered.OrderByDescending(u => u.Name)
            : filtered.OrderBy(u => u.Name);

        UnitsOfMeasure.Clear();
        foreach (UnitOfMeasure uom in filtered)
        {
            UnitsOfMeasure.Add(uom);
        }
    }

    /// <summary>All units of measure loaded for the current organization; the unfiltered source for <see cref="Filter"/>.</summary>
    private List<UnitOfMeasure> _all = [];

    // Only base, active units qualify as another unit's base — never composite or inactive ones.
    private List<UnitOfMeasure> BaseCandidates() =>
        _all.Where(u => !u.IsComposite && u.Active).ToList();

    /// <summary>
    /// Whether the current session holds the <c>catalog.manage</c> permission. Gates the
    /// add/edit/toggle/delete commands.
    /// </summary>
    public bool HasCatalogManage => _session.Can("catalog.manage");

    /// <summary>
    /// Shows the unit-of-measure dialog to capture a new unit and saves it to the current organization.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Add()
    {
        if (!HasCatalogManage) { return; }

        UnitOfMeasureDraft? draft = await _dialogService.ShowUnitOfMeasureDialogAsync(BaseCandidates());
        if (draft == null)
        {
            return;
        }

        UnitOfMeasure uom = new()
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Abbreviation = draft.Abbreviation,
            BaseUnitId = draft.BaseUnitId,
            Factor = draft.Factor,
            AllowsDecimals = draft.AllowsDecimals,
            VariableContent = draft.VariableContent
        };

        await _uomRepo.SaveAsync(uom);
        _all.Add(uom);
        Filter();
        await _auditLogger.LogAsync(
            "unit_of_measure.created",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorCreated"), _loc.Get("Str_Products_UnitOfMeasure"), uom.Name),
            "UnitOfMeasure",
            uom.Id);
    }

    /// <summary>
    /// Opens the unit-of-measure dialog pre-filled with the selected unit's current values and saves
    /// the updated fields when the user confirms. Does nothing if the dialog is cancelled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Edit(UnitOfMeasure uom)
    {
        if (!HasCatalogManage) { return; }

        UnitOfMeasureDraft? draft = await _dialogService.ShowUnitOfMeasureDialogAsync(BaseCandidates(), uom);
        if (draft == null)
        {
            return;
        }

        uom.Name = draft.Name;
        uom.Abbreviation = draft.Abbreviation;
        uom.BaseUnitId = draft.BaseUnitId;
        uom.Factor = draft.Factor;
        uom.AllowsDecimals = draft.AllowsDecimals;
        uom.VariableContent = draft.VariableContent;
        await _uomRepo.SaveAsync(uom);
        Refresh(uom);
        await _auditLogger.LogAsync(
            "unit_of_measure.edited",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorEdited"), _loc.Get("Str_Products_UnitOfMeasure"), uom.Name),
            "UnitOfMeasure",
            uom.Id);
    }

    /// <summary>
    /// Prompts for confirmation and then toggles the selected unit's active state (activates if
    /// inactive, deactivates if active). Does nothing if confirmation is declined.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task ToggleActive(UnitOfMeasure uom)
    {
        if (!HasCatalogManage) { return; }

        string titleKey = uom.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        string msgKey = uom.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";

        if (!await _dialogService.ConfirmAsync(_loc.Get(titleKey), _loc.Get(msgKey), _loc.Get("Str_Common_Confirm"), uom.Active))
        {
            return;
        }

        uom.Active = !uom.Active;
        await _uomRepo.SaveAsync(uom);
        Refresh(uom);
        await _auditLogger.LogAsync(
            uom.Active ? "unit_of_measure.activated" : "unit_of_measure.deactivated",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get(uom.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"), _loc.Get("Str_Products_UnitOfMeasure"), uom.Name),
            "UnitOfMeasure",
            uom.Id);
    }

    private void Refresh(UnitOfMeasure uom)
    {
        int idx = UnitsOfMeasure.IndexOf(uom);
        if (idx < 0)
        {
            return;
        }

        UnitsOfMeasure.RemoveAt(idx);
        UnitsOfMeasure.Insert(idx, uom);
    }

    /// <summary>
    /// Deletes the selected unit of measure after checking that no products and no other units
    /// reference it. Shows an alert and aborts if it is still in use.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCatalogManage))]
    private async Task Delete(UnitOfMeasure uom)
    {
        if (!HasCatalogManage) { return; }

        IEnumerable<Product> products = await _productRepo.GetAllAsync(_session.OrganizationId, true);
        if (products.Any(p => p.UnitOfMeasureId == uom.Id))
        {
            await _dialogService.AlertAsync(
                _loc.Get("Str_Nomenclators_CannotDeleteTitle"),
                _loc.Get("Str_Nomenclators_CannotDeleteProductsMessage"),
                _loc.Get("Str_Common_Understood"));
            return;
        }

        if (_all.Any(u => u.BaseUnitId == uom.Id))
        {
            await _dialogService.AlertAsync(
                _loc.Get("Str_Nomenclators_CannotDeleteTitle"),
                _loc.Get("Str_Nomenclators_CannotDeleteBaseUnitMessage"),
                _loc.Get("Str_Common_Understood"));
            return;
        }

        if (!await _dialogService.ConfirmAsync(
            _loc.Get("Str_Nomenclators_ConfirmDeleteTitle"),
            _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
            _loc.Get("Str_Common_Delete"),
            true))
        {
            return;
        }

        await _uomRepo.DeleteAsync(uom.Id);
        _all.Remove(uom);
        Filter();
        await _auditLogger.LogAsync(
            "unit_of_measure.deleted",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorDeleted"), _loc.Get("Str_Products_UnitOfMeasure"), uom.Name),
            "UnitOfMeasure",
            uom.Id);
    }
}
