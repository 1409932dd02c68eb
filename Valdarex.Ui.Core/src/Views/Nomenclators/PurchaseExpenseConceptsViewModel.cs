using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Ui.Core.Views.Nomenclators;

/// <summary>
/// ViewModel for managing purchase expense concepts: a simple name plus an
/// active toggle, sorted by name by default. A concept that is still in use
/// cannot be deleted; see <see cref="Delete"/>.
/// </summary>
public partial class PurchaseExpenseConceptsViewModel : ObservableObject
{
    private readonly IPurchaseExpenseConceptRepository _conceptRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private SortOption _selectedSort;

    private List<PurchaseExpenseConcept> _all;

    /// <summary>Gets the filtered collection of concepts displayed in the UI.</summary>
    public ObservableCollection<PurchaseExpenseConcept> Concepts { get; }

    /// <summary>Gets the sort options available in the sort dropdown (name, both directions).</summary>
    public ObservableCollection<SortOption> SortOptions { get; }

    /// <summary>
    /// Initializes a new instance of <see cref="PurchaseExpenseConceptsViewModel"/>.
    /// </summary>
    /// <param name="conceptRepo">Repository for purchase expense concept data access.</param>
    /// <param name="dialogService">Service for displaying confirmation and input dialogs.</param>
    /// <param name="session">Service providing current user and organization context.</param>
    /// <param name="auditLogger">Service for recording audit log entries.</param>
    /// <param name="loc">Service resolving UI strings by key and current culture.</param>
    public PurchaseExpenseConceptsViewModel(IPurchaseExpenseConceptRepository conceptRepo, IDialogService dialogService, ISessionService session, IAuditLogger auditLogger, ILocalizationService loc)
    {
        _conceptRepo = conceptRepo;
        _dialogService = dialogService;
        _session = session;
        
        _auditLogger = auditLogger;
        _loc = loc;
        _searchText = string.Empty;
        _all = new List<PurchaseExpenseConcept>();
        Concepts = new ObservableCollection<PurchaseExpenseConcept>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    /// <summary>
    /// Loads the purchase expense concepts for the current organization and
    /// populates the sort dropdown with name sort options.
    /// </summary>
    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SelectedSort = SortOptions[0];

        var concepts = await _conceptRepo.GetAllAsync(_session.OrganizationId, true, default);
        _all = concepts.ToList();
        Filter();
    }

    private void Filter()
    {
        IEnumerable<PurchaseExpenseConcept> query = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(c => c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        query = SelectedSort?.Descending == true
            ? query.OrderByDescending(c => c.Name)
            : query.OrderBy(c => c.Name);
        Concepts.Clear();
        foreach (var c in query)
            Concepts.Add(c);
    }

    /// <summary>Gets whether the current user has permission to manage concepts.</summary>
    public bool HasPurchasingCreate => _session.Can("purchasing.create");

    /// <summary>Adds a new purchase expense concept after prompting for its name.</summary>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task Add()
    {
        if (!HasPurchasingCreate) return;
        var input = await _dialogService.ShowSimpleNameDialogAsync(_loc.Get("Str_Settings_AddPurchaseExpenseConcept"), _loc.Get("Str_Products_Name"));
        if (input == null) return;
        var concept = new PurchaseExpenseConcept { OrganizationId = _session.OrganizationId, Name = input.Name };
        await _conceptRepo.SaveAsync(concept);
        _all.Add(concept);
        Filter();
        await _auditLogger.LogAsync("purchase_expense_concept.created", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorCreated"), _loc.Get("Str_Nav_PurchaseExpenseConcepts"), concept.Name),
            entityType: "PurchaseExpenseConcept", entityId: concept.Id);
    }

    /// <summary>Edits the name of an existing purchase expense concept.</summary>
    /// <param name="concept">The concept to edit.</param>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task Edit(PurchaseExpenseConcept concept)
    {
        if (!HasPurchasingCreate) return;
        var input = await _dialogService.ShowSimpleNameDialogAsync(_loc.Get("Str_Settings_EditPurchaseExpenseConcept"), _loc.Get("Str_Products_Name"), concept.Name);
        if (input == null) return;
        concept.Name = input.Name;
        await _conceptRepo.SaveAsync(concept);
        Refresh(concept);
        await _auditLogger.LogAsync("purchase_expense_concept.edited", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorEdited"), _loc.Get("Str_Nav_PurchaseExpenseConcepts"), concept.Name),
            entityType: "PurchaseExpenseConcept", entityId: concept.Id);
    }

    /// <summary>Toggles the active state (Activar/Inactivar) of a purchase expense concept.</summary>
    /// <param name="concept">The concept to toggle.</param>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task ToggleActive(PurchaseExpenseConcept concept)
    {
        if (!HasPurchasingCreate) return;
        var titleKey = concept.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = concept.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        if (!await _dialogService.ConfirmAsync(_loc.Get(titleKey), _loc.Get(messageKey), _loc.Get("Str_Common_Confirm"), destructive: concept.Active)) return;
        concept.Active = !concept.Active;
        await _conceptRepo.SaveAsync(concept);
        Refresh(concept);
        await _auditLogger.LogAsync(
            concept.Active ? "purchase_expense_concept.activated" : "purchase_expense_concept.deactivated",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get(concept.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated"), _loc.Get("Str_Nav_PurchaseExpenseConcepts"), concept.Name),
            entityType: "PurchaseExpenseConcept", entityId: concept.Id);
    }

    private void Refresh(PurchaseExpenseConcept concept)
    {
        var index = Concepts.IndexOf(concept);
        if (index < 0) return;
        Concepts.RemoveAt(index);
        Concepts.Insert(index, concept);
    }

    /// <summary>
    /// Deletes a purchase expense concept only when it is not in use.
    /// Otherwise shows an alert and leaves the concept untouched.
    /// </summary>
    /// <param name="concept">The concept to delete.</param>
    [RelayCommand(CanExecute = nameof(HasPurchasingCreate))]
    private async Task Delete(PurchaseExpenseConcept concept)
    {
        if (!HasPurchasingCreate) return;
        if (await _conceptRepo.IsInUseAsync(concept.Id))
        {
            await _dialogService.AlertAsync(
                _loc.Get("Str_Nomenclators_CannotDeleteTitle"),
                _loc.Get("Str_Nomenclators_CannotDeletePurchaseConceptMessage"),
                _loc.Get("Str_Common_Understood"));
            return;
        }
        if (!await _dialogService.ConfirmAsync(_loc.Get("Str_Nomenclators_ConfirmDeleteTitle"), _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"), _loc.Get("Str_Common_Delete"), destructive: true)) return;
        await _conceptRepo.DeleteAsync(concept.Id);
        _all.Remove(concept);
        Filter();
        await _auditLogger.LogAsync("purchase_expense_concept.deleted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_NomenclatorDeleted"), _loc.Get("Str_Nav_PurchaseExpenseConcepts"), concept.Name),
            entityType: "PurchaseExpenseConcept", entityId: concept.Id);
    }

    partial void OnSearchTextChanged(string value) => Filter();
    partial void OnSelectedSortChanged(SortOption value) => Filter();
}
