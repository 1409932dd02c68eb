/*
 * Keeps the organization's list of accepted email domains in memory and shows a searched and
 * sorted view of it, with add, edit, delete and activate/deactivate commands. InitializeAsync
 * builds the sort options and loads every domain into _all; Filter then rebuilds Domains from
 * _all. Add and Edit both go through AskAsync, which loops on a simple name dialog until it gets a
 * normalized, valid domain not already used in the organization, or until the user cancels. After
 * each write the command saves or deletes through the repository, updates the list, and records an
 * audit entry through LogAsync.
 */
using System.Collections.ObjectModel;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Auth.Login;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Nomenclators;

/// <summary>
/// Maestro de dominios de correo admitidos: lista con búsqueda y orden, alta y
/// edición vía diálogo simple, borrado, y activar/desactivar con confirmación.
/// Escribe <see cref="EmailDomain"/>. Pertenece a Configuración > Nomenclaturas
/// (<c>Str_Nav_EmailDomains</c>).
/// </summary>
/// <remarks>
/// La confirmación activar/desactivar y el borrado reutilizan las cadenas del resto
/// de la nomenclatura. Las cuatro acciones de escritura exigen <c>users.manage</c>.
/// </remarks>
public partial class EmailDomainsViewModel : ObservableObject
{
    private readonly IEmailDomainRepository _domainRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    public EmailDomainsViewModel(
        IEmailDomainRepository domainRepo,
        IDialogService dialogService,
        ISessionService session,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _domainRepo = domainRepo;
        _dialogService = dialogService;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>True while <see cref="InitializeAsync"/> loads the domains.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Full loaded set that Filter reads from; Add and Delete change it directly so the view stays
    /// current without a reload.
    /// </summary>
    private List<EmailDomain> _all = [];

    /// <summary>Capacidad de la sesión para gestionar dominios (<c>users.manage</c>).</summary>
    public bool HasUsersManage => _session.Can("users.manage");

    /// <summary>Dominios visibles según el filtro y el orden actuales.</summary>
    public ObservableCollection<EmailDomain> Domains { get; } = [];

    /// <summary>Opciones de orden del filtrado.</summary>
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    /// <summary>Carga el maestro y vuelca los dominios visibles.</summary>
    public async Task InitializeAsync()
    {
        // Sort options are set up and the first one selected before loading, so the Filter after
        // the load uses that sort; IsBusy covers the repository call.
        IsBusy = true;
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SelectedSort = SortOptions[0];

        var items = await _domainRepo.GetAllAsync(_session.OrganizationId, true);
        _all = items.ToList();
        Filter();
        IsBusy = false;
    }

    private void Filter()
    {
        // Only the Domain text is searched, ignoring case, so "example" matches
        // "mail.example.com"; blank text shows every domain.
        IEnumerable<EmailDomain> query = string.IsNullOrWhiteSpace(SearchText)
            ? _all
            : _all.Where(d => d.Domain.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

        // Sorting is always by Domain; a null selection or a non-descending option gives ascending
        // order.
        query = SelectedSort?.Descending == true
            ? query.OrderByDescending(d => d.Domain)
            : query.OrderBy(d => d.Domain);

        Domains.Clear();
        foreach (var d in query) Domains.Add(d);
    }

    /// <summary>
    /// Pide el dominio por diálogo simple hasta que sea válido y no esté repetido
    /// en la organización. Devuelve el dominio normalizado o <c>null</c> si el
    /// usuario cancela.
    /// </summary>
    private async Task<string?> AskAsync(string title, string? existing, Guid? exceptId)
    {
        // Holds the text used to prefill the dialog: the stored domain when editing, null when
        // adding, and later the user's last attempt.
        var current = existing;
        while (true)
        {
            var result = await _dialogService.ShowSimpleNameDialogAsync(
                title,
                _loc.Get("Str_Nomenclators_EmailDomains_Label"),
                current);
            // Cancelling returns null at once, even after earlier failed attempts, and the callers
            // then change nothing.
            if (result is null)
            {
                return null;
            }

            // The normalized value is the one that is validated, checked for duplicates and
            // returned.
            var domain = LoginNameRule.NormalizeDomain(result.Name);
            if (!LoginNameRule.IsValidDomain(domain))
            {
                await _dialogService.AlertAsync(title, _loc.Get("Str_Nomenclators_EmailDomains_Invalid"), _loc.Get("Str_Common_Understood"));
                // After an invalid entry the raw typed text is shown again so the user can correct
                // what they actually wrote.
                current = result.Name;
                continue;
            }

            // exceptId leaves the record being edited out of the check, so keeping its own domain
            // is not a duplicate; Add passes null, so any existing domain in the organization
            // counts.
            if (await _domainRepo.ExistsAsync(_session.OrganizationId, domain, exceptId))
            {
                await _dialogService.AlertAsync(title, _loc.Get("Str_Nomenclators_EmailDomains_Duplicate"), _loc.Get("Str_Common_Understood"));
                // After a duplicate the normalized form is shown again, since that is the value
                // that clashed.
                current = domain;
                continue;
            }

            return domain;
        }
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task Add()
    {
        // CanExecute ties the button state to the permission, and this guard repeats the check so
        // a direct Execute call still does nothing without it.
        if (!HasUsersManage)
        {
            return;
        }

        var domain = await AskAsync(_loc.Get("Str_Nomenclators_EmailDomains_Add"), null, null);
        if (domain is null)
        {
            return;
        }

        // The new domain is tied to the session's organization, and it is saved before it is added
        // to _all and shown.
        var entity = new EmailDomain { OrganizationId = _session.OrganizationId, Domain = domain };
        await _domainRepo.SaveAsync(entity);
        _all.Add(entity);
        Filter();
        await LogAsync("emaildomain.created", "Str_Audit_NomenclatorCreated", entity);
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task Edit(EmailDomain entity)
    {
        if (!HasUsersManage)
        {
            return;
        }

        // Passing the entity's Id lets it keep its current domain without tripping the duplicate
        // check.
        var domain = await AskAsync(_loc.Get("Str_Nomenclators_EmailDomains_Edit"), entity.Domain, entity.Id);
        if (domain is null)
        {
            return;
        }

        // The entity changes only after AskAsync returns a valid name, so a cancelled edit leaves
        // it untouched.
        entity.Domain = domain;
        await _domainRepo.SaveAsync(entity);
        Refresh(entity);
        await LogAsync("emaildomain.edited", "Str_Audit_NomenclatorEdited", entity);
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task ToggleActive(EmailDomain entity)
    {
        if (!HasUsersManage)
        {
            return;
        }

        // Wording follows the current state: an active domain gets the deactivate texts, an
        // inactive one the activate texts.
        var titleKey = entity.Active ? "Str_Nomenclators_ConfirmDeactivateTitle" : "Str_Nomenclators_ConfirmActivateTitle";
        var messageKey = entity.Active ? "Str_Nomenclators_ConfirmDeactivateMessage" : "Str_Nomenclators_ConfirmActivateMessage";
        if (!await _dialogService.ConfirmAsync(_loc.Get(titleKey), _loc.Get(messageKey), _loc.Get("Str_Common_Confirm"), entity.Active))
        {
            return;
        }

        // The flag flips only after confirmation, and both audit keys below read the new value, so
        // a domain that was active logs "emaildomain.deactivated".
        entity.Active = !entity.Active;
        await _domainRepo.SaveAsync(entity);
        Refresh(entity);
        await LogAsync(
            entity.Active ? "emaildomain.activated" : "emaildomain.deactivated",
            entity.Active ? "Str_Audit_NomenclatorActivated" : "Str_Audit_NomenclatorDeactivated",
            entity);
    }

    [RelayCommand(CanExecute = nameof(HasUsersManage))]
    private async Task Delete(EmailDomain entity)
    {
        if (!HasUsersManage)
        {
            return;
        }

        // Deletion asks for its own confirmation, marked destructive, separate from the
        // activate/deactivate one.
        if (!await _dialogService.ConfirmAsync(
            _loc.Get("Str_Nomenclators_ConfirmDeleteTitle"),
            _loc.Get("Str_Nomenclators_ConfirmDeleteMessage"),
            _loc.Get("Str_Common_Delete"),
            destructive: true))
        {
            return;
        }

        // The repository delete comes first; the entity is then dropped from _all and Filter
        // rebuilds Domains, while the audit still reads Domain and Id from the object in memory.
        await _domainRepo.DeleteAsync(entity.Id);
        _all.Remove(entity);
        Filter();
        await LogAsync("emaildomain.deleted", "Str_Audit_NomenclatorDeleted", entity);
    }

    private void Refresh(EmailDomain entity)
    {
        // Removing and reinserting at the same index makes the bound view redraw the mutated item;
        // an entity not in Domains, for example one hidden by the search, is skipped, and the sort
        // order is not reapplied.
        var index = Domains.IndexOf(entity);
        if (index < 0) return;

        // ObservableCollection no refresca los items mutados in-place; reemplazamos por índice.
        Domains.RemoveAt(index);
        Domains.Insert(index, entity);
    }

    /// <summary>
    /// Every audit text is built from one localized format that receives the section's display name
    /// first and the domain second, for example the delete format with "mail.example.com".
    /// </summary>
    private Task LogAsync(string action, string format, EmailDomain entity) => _auditLogger.LogAsync(
        action,
        AuditCategory.Data,
        string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get(format), _loc.Get("Str_Nav_EmailDomains"), entity.Domain),
        "EmailDomain",
        entity.Id);

    /// <summary>
    /// Every edit of the search text rebuilds the visible list at once, as does every sort change
    /// below.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Filter();

    partial void OnSelectedSortChanged(SortOption? value) => Filter();
}
