/*
 * Shows a paged list of the session organization's customers and reloads it from the first page
 * whenever the search text, the inactive filter or the sort changes, and after every create, edit
 * or delete. Each page load fills Rows and then rebuilds a per-customer summary of open orders and
 * the balances they owe. Create, edit and delete require the customers.manage right, write through
 * the repository, log an audit entry, and then reload. InitializeAsync must run first: it applies
 * any pending search handoff, builds the sort options, wires the auto-reload, loads the list and
 * may open one customer's dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Search;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Customers;

/// <summary>CRM list with paging, search and a customer dialog; CRUD needs the manage right.</summary>
public partial class CustomersViewModel : PagedListViewModelBase
{
    private readonly ICustomerRepository _customers;
    private readonly IDialogService _dialogs;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    /// <summary>
    /// The nullable services are optional constructor arguments. Without them, CanOrdersTab is
    /// false and the order summary stays empty, so these features switch off instead of failing.
    /// </summary>
    private readonly ISearchHandoff? _searchHandoff;
    private readonly IInventoryFlow? _flow;
    private readonly ISaleRepository? _sales;
    private readonly ICurrencyRepository? _currencies;
    private readonly OrdersSwitch? _ordersSwitch;

    public CustomersViewModel(ICustomerRepository customers, IDialogService dialogs, ISessionService session,
                               IAuditLogger auditLogger, Valdarex.Ui.Core.Localization.ILocalizationService loc,
                               ISearchHandoff? searchHandoff = null, IInventoryFlow? flow = null,
                               ISaleRepository? sales = null, ICurrencyRepository? currencies = null,
                               OrdersSwitch? ordersSwitch = null)
        : base(30, loc)
    {
        _customers = customers;
        _dialogs = dialogs;
        _session = session;
        _auditLogger = auditLogger;
        _searchHandoff = searchHandoff;
        _flow = flow;
        _sales = sales;
        _currencies = currencies;
        _ordersSwitch = ordersSwitch;
    }

    // Open balance per customer ("3 tabs · owes 120.00 USD") under its row, grouped per currency.
    public IReadOnlyDictionary<Guid, string> OrdersSummary { get; private set; } = new Dictionary<Guid, string>();

    /// <summary>
    /// Returns an empty string for a customer with no open sales, so that row shows no summary
    /// line.
    /// </summary>
    public string OrdersSummaryOf(Customer customer)
        => OrdersSummary.GetValueOrDefault(customer.Id, string.Empty);

    /// <summary>Orders need the inventory flow, the view right and an active orders switch.</summary>
    public bool CanOrdersTab => _flow is not null && _session.Can("orders.view")
        && _ordersSwitch?.IsActive == true;

    [RelayCommand]
    private void ViewOrders(Customer? customer)
    {
        // The command has no CanExecute, so the rights are checked here. Passing CanOrdersTab also
        // guarantees that _flow is non-null before the null-forgiving call.
        if (customer is null || !CanOrdersTab) return;
        _flow!.Open(new FlowRequest("pedidos", CustomerId: customer.Id));
    }

    [RelayCommand]
    private void NewOrderFor(Customer? customer)
    {
        // Starting a new sale needs sales.create on top of the rights that CanOrdersTab requires.
        if (customer is null || !CanOrdersTab || !_session.Can("sales.create")) return;
        _flow!.Open(new FlowRequest("pos", CustomerId: customer.Id));
    }

    /// <summary>
    /// Uses every open sale in the organization, not just the visible page, and replaces the whole
    /// dictionary before raising the change. For example, a customer with three open sales whose
    /// balances are 50, 70 and 0 in one currency gets tabs = 3 and one owes entry of 120.00
    /// followed by that currency's code.
    /// </summary>
    private async Task LoadOrdersSummaryAsync()
    {
        if (_sales is null || _currencies is null) return;
        var open = await _sales.GetOpenAsync(_session.OrganizationId);
        // Inactive currencies are included so that sales in them still resolve a code. An unknown
        // currency id gets an empty code.
        var all = await _currencies.GetAllAsync(_session.OrganizationId, includeInactive: true);
        var codes = all.ToDictionary(c => c.Id, c => c.Code);
        var summary = new Dictionary<Guid, string>();
        // Sales without a customer are skipped.
        foreach (var group in open.Where(s => s.CustomerId.HasValue).GroupBy(s => s.CustomerId!.Value))
        {
            var tabs = group.Count();
            // Only positive balances are summed, grouped per currency. If none remain, the owes
            // part is left off entirely.
            var owes = group.Where(s => s.Balance > 0).GroupBy(s => s.CurrencyId)
                .Select(g => g.Sum(s => s.Balance).ToString("N2", CultureInfo.CurrentCulture) + " " + codes.GetValueOrDefault(g.Key, string.Empty))
                .ToList();
            // Exactly one open sale selects the singular resource string.
            summary[group.Key] = string.Format(CultureInfo.CurrentCulture, Loc.Get(tabs == 1 ? "Str_Customers_OpenOrdersOne" : "Str_Customers_OpenOrders"), tabs)
                               + (owes.Count == 0 ? string.Empty
                                  : " · " + string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Customers_OwesBalance"), string.Join(" + ", owes)));
        }
        OrdersSummary = summary;
        OnPropertyChanged(nameof(OrdersSummary));
    }

    public ObservableCollection<Customer> Rows { get; } = new();
    public ObservableCollection<SortOption> SortOptions { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;
    [ObservableProperty]
    private bool _includeInactive;
    [ObservableProperty]
    private SortOption? _selectedSort;

    public async Task InitializeAsync()
    {
        // A pending handoff aimed at customers pre-fills the search text before the first load.
        var fromSearch = _searchHandoff?.TakePending(SearchTarget.Customer);
        if (fromSearch is not null) SearchText = fromSearch.Text;
        // Clearing first keeps the options from doubling if InitializeAsync runs again.
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "name", "Str_Common_SortFieldName", SortKind.Text);
        SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
        SelectedSort = SortOptions[0];
        // Auto-reload is wired only after the initial values above are assigned. The first load is
        // then started explicitly.
        AutoReload(nameof(SearchText), nameof(IncludeInactive), nameof(SelectedSort));
        MarkInitialized();
        await ResetAndLoadAsync();
        // The handed-off customer is opened only if it appears on the first loaded page. Managers
        // get the edit dialog and others get the read-only history. The command is not awaited, so
        // initialization finishes while the dialog is open.
        if (fromSearch?.Id is { } customerId
            && Rows.FirstOrDefault(c => c.Id == customerId) is { } customer)
        {
            if (HasCustomersManage) _ = EditCustomerCommand.ExecuteAsync(customer);
            else _ = ShowHistoryCommand.ExecuteAsync(customer);
        }
    }

    /// <summary>
    /// When append is false the rows are replaced, and when it is true the next page is added. The
    /// summary is rebuilt on every page load.
    /// </summary>
    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        // Without a selected sort, the field is null and the order is ascending.
        var page = await _customers.GetPageAsync(_session.OrganizationId, skip, PageSize, IncludeInactive,
                                                 SearchText, SelectedSort?.Value, SelectedSort?.Descending == true);
        if (!append) Rows.Clear();
        foreach (var customer in page.Items) Rows.Add(customer);
        await LoadOrdersSummaryAsync();
        return (page.Items.Count, page.TotalCount);
    }

    public bool HasCustomersManage => _session.Can("customers.manage");

    [RelayCommand(CanExecute = nameof(HasCustomersManage))]
    private async Task NewCustomer()
    {
        // CanExecute only disables the bound control, so the right is checked again here.
        if (!HasCustomersManage) return;
        var draft = await _dialogs.ShowCustomerDialogAsync(null);
        if (draft is null) return;
        var customer = new Customer
        {
            OrganizationId = _session.OrganizationId,
            Name = draft.Name,
            Phone = draft.Phone,
            Email = draft.Email,
            Notes = draft.Notes,
            Active = draft.Active
        };
        await _customers.SaveAsync(customer);
        // The audit entry is written only after SaveAsync returns, so a save that throws leaves no
        // entry.
        await _auditLogger.LogAsync("customer.created", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CustomerCreated"), customer.Name),
            "Customer", customer.Id);
        await ResetAndLoadAsync();
    }

    /// <summary>
    /// Concurrent executions mean the command stays enabled while one edit dialog is open.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCustomersManage), AllowConcurrentExecutions = true)]
    private async Task EditCustomer(Customer? row)
    {
        if (!HasCustomersManage) return;
        var draft = await _dialogs.ShowCustomerDialogAsync(row);
        if (draft is null) return;
        // The stored entity is reloaded by id instead of editing the row instance. If it no longer
        // exists, nothing is saved or audited.
        var customer = await _customers.GetByIdAsync(row.Id);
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
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CustomerUpdated"), customer.Name),
            "Customer", customer.Id);
        await ResetAndLoadAsync();
    }

    // History is read-only, so any operator with customer access may open it.
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ShowHistory(Customer? row) => await _dialogs.ShowCustomerHistoryAsync(row);

    [RelayCommand(CanExecute = nameof(HasCustomersManage))]
    private async Task DeleteCustomer(Customer? row)
    {
        if (!HasCustomersManage) return;
        // Declining the destructive confirmation leaves everything unchanged.
        var ok = await _dialogs.ConfirmAsync(
            Loc.Get("Str_Customers_ConfirmDeleteTitle"),
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Customers_ConfirmDeleteMessage"), row.Name),
            Loc.Get("Str_Common_Delete"), destructive: true);
        if (!ok) return;
        await _customers.DeleteAsync(row.Id);
        // The audit text uses the row's name, because the entity was deleted on the line above.
        await _auditLogger.LogAsync("customer.deleted", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_CustomerDeleted"), row.Name),
            "Customer", row.Id);
        await ResetAndLoadAsync();
    }
}
