/*
 * Pages the session organization's customers, 30 per page, into Rows. The search text, the
 * inactive filter and the sort reload the list from the first page. Add, edit and delete go
 * through the repository only with the customers.manage right, write an audit entry after the
 * save, and then reload. InitializeAsync must run before anything else, because it builds the sort
 * options and starts the first load.
 */
using System.Collections.ObjectModel;
using Valdarex.Audit;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Customers;

/// <summary>The customer directory, with a quick add, edit, history, or removal.</summary>
public partial class CustomersViewModel : PagedListViewModelBase
{
    private readonly ICustomerRepository _customers;
    private readonly IDialogService _dialogs;
    private readonly ISessionService _session;
    private readonly Audit.Abstractions.IAuditLogger _auditLogger;

    public CustomersViewModel(ICustomerRepository customers, IDialogService dialogs,
        ISessionService session, Audit.Abstractions.IAuditLogger auditLogger, Ui.Core.Localization.ILocalizationService loc) : base(30, loc: loc)
    {
        _customers = customers;
        _dialogs = dialogs;
        _session = session;
        _auditLogger = auditLogger;
        // The field has no initializer, so it is set here to keep the search text from being null.
        _searchText = string.Empty;
        Rows = new ObservableCollection<Customer>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private bool _includeInactive;

    [ObservableProperty]
    private SortOption? _selectedSort;

    public ObservableCollection<Customer> Rows { get; }

    /// <summary>The sortable fields, each in both directions.</summary>
    public ObservableCollection<SortOption> SortOptions { get; }

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
        // Takes the first option that AddBoth put in, which assumes at least one was added.
        SelectedSort = SortOptions[0];

        // The reload triggers are wired only after the defaults above are set; the first load is
        // then started explicitly.
        AutoReload(nameof(SearchText), nameof(IncludeInactive), nameof(SelectedSort));
        MarkInitialized();
        await ResetAndLoadAsync();
    }

    protected override async Task<(int Loaded, int TotalCount)> LoadPageAsync(int skip, bool append)
    {
        var orgId = _session.OrganizationId;
        // With no sort picked, the field is null and the order is ascending.
        var page = await _customers.GetPageAsync(orgId, skip, PageSize, IncludeInactive, SearchText,
            SelectedSort?.Value, SelectedSort?.Descending == true);
        // A fresh load replaces the rows, while an appended page adds to them.
        if (!append) Rows.Clear();
        foreach (var c in page.Items) Rows.Add(c);
        return (page.Items.Count, page.TotalCount);
    }

    /// <summary>
    /// The right is read from the session on every call and is not cached.
    /// </summary>
    public bool HasCustomersManage => _session.Can("customers.manage");

    /// <summary>Opens the dialog and adds the customer.</summary>
    [RelayCommand(CanExecute = nameof(HasCustomersManage))]
    private async Task NewCustomerAsync()
    {
        // CanExecute only disables the bound control, so the right is checked again here.
        if (!HasCustomersManage) return;
        var draft = await _dialogs.ShowCustomerDialogAsync(null);
        // A null draft ends the command with nothing saved or logged.
        if (draft is null) return;

        var created = new Customer
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Phone = draft.Phone,
            Email = draft.Email,
            Notes = draft.Notes,
            Active = draft.Active,
        };
        await _customers.SaveAsync(created);
        // The audit entry is written only after SaveAsync returns.
        await _auditLogger.LogAsync("customer.created", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CustomerCreated"), created.Name), nameof(Customer), created.Id);
        await ResetAndLoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCustomersManage), AllowConcurrentExecutions = true)]
    private async Task EditCustomerAsync(Customer? row)
    {
        if (!HasCustomersManage) return;
        var draft = await _dialogs.ShowCustomerDialogAsync(row);
        if (draft is null) return;

        // The stored entity is reloaded by id; if it no longer exists, nothing is saved or
        // audited.
        var customer = await _customers.GetByIdAsync(row!.Id);
        if (customer is null) return;
        customer.Name = draft.Name;
        customer.Phone = draft.Phone;
        customer.Email = draft.Email;
        customer.Notes = draft.Notes;
        customer.Active = draft.Active;
        // The update time is stamped in UTC.
        customer.UpdatedAt = DateTime.UtcNow;
        await _customers.SaveAsync(customer);
        await _auditLogger.LogAsync("customer.updated", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CustomerUpdated"), customer.Name), nameof(Customer), customer.Id);
        await ResetAndLoadAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ShowHistoryAsync(Customer? row)
    {
        // No right is checked here, since viewing history changes nothing.
        await _dialogs.ShowCustomerHistoryAsync(row!);
    }

    [RelayCommand(CanExecute = nameof(HasCustomersManage))]
    private async Task DeleteCustomerAsync(Customer? row)
    {
        if (!HasCustomersManage) return;
        // Declining the destructive confirmation leaves everything unchanged.
        if (!await _dialogs.ConfirmAsync(
                Loc.Get("Str_Customers_ConfirmDeleteTitle"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Customers_ConfirmDeleteMessage"), row!.Name),
                Loc.Get("Str_Common_Delete"), destructive: true)) return;
        await _customers.DeleteAsync(row.Id);
        // The audit text takes its name from the row, because the entity has just been deleted.
        await _auditLogger.LogAsync("customer.deleted", AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CustomerDeleted"), row.Name), nameof(Customer), row.Id);
        await ResetAndLoadAsync();
    }
}
