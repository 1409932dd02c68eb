/*
 * Lists sales orders page by page, filtered by fulfilment status, search text and sort, and runs
 * the order actions from the list. InitializeAsync loads currencies, builds the localized status
 * and sort choices, applies any status set through FocusOn, registers the auto-reload properties
 * and then runs the first load. LoadPageAsync turns the status choice into a list of fulfilments,
 * queries one page, looks up all customer names for that page in a single query and builds the
 * rows. The advance, send-back, payment, deliver and cancel commands call the sale service, write
 * an audit entry and then reload from the first page and refresh notifications. EditOrder rebuilds
 * an open order as cart lines and opens the POS.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Views.POS;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// "Pedidos" screen. One place to list, search and act on orders through their fulfilment
/// pipeline (Pending to InProgress to Ready to Delivered/Cancelled), which is driven by
/// SaleService operations.
/// </summary>
public partial class OrdersViewModel : PagedListViewModelBase
{
    private readonly ISaleRepository _sales;
    private readonly ISaleService _saleService;
    private readonly ICustomerRepository _customers;
    private readonly ICurrencyRepository _currencies;
    private readonly ICurrentRegister _currentRegister;
    private readonly IProductRepository _productRepo;
    private readonly ILotMovementRepository _lotMovementRepo;
    private readonly ICartService _cart;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly INotificationCenter _notifications;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;

    /// <summary>
    /// Passes a page size of 20 to the base paging. The collections start empty and are filled by
    /// InitializeAsync.
    /// </summary>
    public OrdersViewModel(ISaleRepository sales, ISaleService saleService, ICustomerRepository customers, ICurrencyRepository currencies, ICurrentRegister currentRegister, IProductRepository productRepo, ILotMovementRepository lotMovementRepo, ICartService cart, INavigationService navigation, IDialogService dialogs, INotificationCenter notifications, ISessionService session, IAuditLogger auditLogger, Valdarex.Ui.Core.Localization.ILocalizationService loc) : base(20, loc)
    {
        _sales = sales;
        _saleService = saleService;
        _customers = customers;
        _currencies = currencies;
        _currentRegister = currentRegister;
        _productRepo = productRepo;
        _lotMovementRepo = lotMovementRepo;
        _cart = cart;
        _navigation = navigation;
        _dialogs = dialogs;
        _notifications = notifications;
        _session = session;
        _auditLogger = auditLogger;
        Rows = new ObservableCollection<SaleRow>();
        StatusOptions = new ObservableCollection<StatusOption>();
        SortOptions = new ObservableCollection<SortOption>();
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private StatusOption? _selectedStatus;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// Read once by InitializeAsync and then cleared, so FocusOn only has an effect when it is
    /// called before InitializeAsync.
    /// </summary>
    private SaleFulfilment? _initialStatus;

    /// <summary>Sets the filter the next time this screen initializes.</summary>
    public void FocusOn(SaleFulfilment status) => _initialStatus = status;

    public ObservableCollection<SaleRow> Rows { get; }
    public ObservableCollection<StatusOption> StatusOptions { get; }
    public ObservableCollection<SortOption> SortOptions { get; }
    /// <summary>
    /// Stays empty until InitializeAsync runs, so until then CodeOf returns an empty code for every
    /// sale.
    /// </summary>
    private IReadOnlyList<Currency> _currencies_List = Array.Empty<Currency>();

    public async Task InitializeAsync()
    {
        // Loaded first so that CodeOf can resolve currency codes for the rows built during the
        // first load at the end of this method.
        _currencies_List = await _currencies.GetAllAsync(_session.OrganizationId);

        // Localized status labels. "Open" is the default working view: everything but the two
        // terminal states (Delivered, Cancelled).
        StatusOptions.Clear();
        StatusOptions.Add(new StatusOption(null, Loc.Get("Str_Orders_FilterOpen")));
        StatusOptions.Add(new StatusOption(SaleFulfilment.Pending, Loc.Get("Str_Orders_StatusPending")));
        StatusOptions.Add(new StatusOption(SaleFulfilment.InProgress, Loc.Get("Str_Orders_StatusInProgress")));
        StatusOptions.Add(new StatusOption(SaleFulfilment.Ready, Loc.Get("Str_Orders_StatusReady")));
        StatusOptions.Add(new StatusOption(SaleFulfilment.Delivered, Loc.Get("Str_Orders_StatusDelivered")));
        StatusOptions.Add(new StatusOption(SaleFulfilment.Cancelled, Loc.Get("Str_Orders_StatusCancelled")));
        var focus = _initialStatus ?? StatusOptions[0].Value; // null = Open
        // If no option matches the focused value, the first option (Open) is used.
        SelectedStatus = StatusOptions.FirstOrDefault(o => o.Value == focus) ?? StatusOptions[0];
        // Cleared so that a later initialization without a new FocusOn call returns to Open.
        _initialStatus = null;

        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, Loc, "dueDate", "Str_Common_SortFieldDueDate", SortKind.Upcoming);
        SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, Loc, "total", "Str_Common_SortFieldTotal", SortKind.Number);
        SelectedSort = SortOptions[0]; // soonest due date first

        // Registered after the filters have their starting values, so the assignments above are
        // not handled by it. The first load is the explicit call at the end.
        AutoReload(nameof(SearchText), nameof(SelectedStatus), nameof(SelectedSort));
        MarkInitialized();

        await ResetAndLoadAsync();
    }

    protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
    {
        // "Open" (null) means every status except Delivered and Cancelled.
        IReadOnlyList<SaleFulfilment> fulfilments = SelectedStatus?.Value is { } one
            ? new[] { one }
            : new[] { SaleFulfilment.Pending, SaleFulfilment.InProgress, SaleFulfilment.Ready };

        // With no sort selected, the sort value is null and descending is false.
        var page = await _sales.GetPageAsync(_session.OrganizationId, skip, PageSize, fulfilments,
            SearchText, SelectedSort?.Value, SelectedSort?.Descending ?? false);
        // Collects the distinct customer ids on the page so that all names come from one query
        // instead of one query per row.
        var customerNames = await _customers.GetNamesAsync(_session.OrganizationId,
            page.Items.Where(s => s.CustomerId.HasValue).Select(s => s.CustomerId!.Value).Distinct().ToList());
        // A new search or reload replaces the rows, while loading more pages appends to them.
        if (!append) Rows.Clear();
        // A sale with no customer, or whose name is not in the lookup result, shows the localized
        // not-available label.
        foreach (var sale in page.Items)
            Rows.Add(new SaleRow(sale,
                sale.CustomerId.HasValue ? customerNames.GetValueOrDefault(sale.CustomerId.Value, Loc.Get("Str_Common_NA")) : Loc.Get("Str_Common_NA"),
                CodeOf(sale.CurrencyId)));
        // Returns the number of sales on this page and the query's total count, which the base
        // class uses for paging.
        return (page.Items.Count, page.TotalCount);
    }

    /// <summary>
    /// Whether the current user can manage orders. New/Edit/Advance/SendBack/TakePayment/
    /// Deliver/Cancel are capability-gated; ShowDetail is read-only and has no gate.
    /// </summary>
    public bool HasOrdersManage => _session.Can("orders.manage");

    [RelayCommand(CanExecute = nameof(HasOrdersManage))]
    private void NewOrder()
    {
        // Checked again in the body, so the cart is not cleared even if the command runs without
        // its CanExecute check.
        if (!HasOrdersManage) return;
        // Empties the cart so that the POS opens with a new order.
        _cart.Clear();
        _navigation.NavigateTo<PosViewModel>();
    }

    /// <summary>
    /// Opens an order in the POS cart for editing. Delivered and cancelled orders show the
    /// read-only detail instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasOrdersManage), AllowConcurrentExecutions = true)]
    private async Task EditOrder(SaleRow row)
    {
        if (!HasOrdersManage) return;
        if (row.Status is SaleFulfilment.Delivered or SaleFulfilment.Cancelled)
        {
            await _dialogs.ShowOrderDetailAsync(row);
            return;
        }
        await LoadIntoCartAsync(row);
    }

    private async Task LoadIntoCartAsync(SaleRow row)
    {
        // Reloads the sale by id. If it no longer exists, the method returns without changing the
        // cart or navigating.
        var sale = await _sales.GetByIdAsync(row.Id);
        if (sale is null) return;

        var productIds = sale.Items.Where(i => i.ProductId.HasValue).Select(i => i.ProductId!.Value).ToList();
        // Gets stock totals for every product line in one query. A product with no entry in the
        // result gets the default value.
        var stocks = await _lotMovementRepo.SumQuantityByProductsAsync(_session.OrganizationId, productIds);
        var currencyCode = CodeOf(sale.CurrencyId);
        var lines = new List<CartItem>();
        // Cart lines are built in order of description.
        foreach (var item in sale.Items.OrderBy(i => i.Description))
        {
            // A line becomes a product line only when it has a product id and that product is
            // found. Otherwise it becomes a free-text line with the stored description, quantity
            // and unit price.
            if (item.ProductId is { } pid && await _productRepo.GetByIdAsync(pid) is { } product)
                lines.Add(new CartItem(product, item.UnitPrice,
                    stocks.GetValueOrDefault(pid), currencyCode)
                {
                    Description = item.Description ?? string.Empty,
                    Quantity = item.Quantity,
                });
            else
                lines.Add(new CartItem(item.Description ?? string.Empty, item.Quantity,
                    item.UnitPrice, currencyCode));
        }

        // A sale with no customer passes Guid.Empty. The customer name comes from the row, not
        // from a new lookup.
        _cart.LoadOrder(new CartTarget(sale.Id, sale.Sequence,
            sale.CustomerId ?? Guid.Empty, row.CustomerName, sale.DueDate, sale.Notes,
            sale.CurrencyId), lines);
        _navigation.NavigateTo<PosViewModel>();
    }

    private async Task ReloadAndNotifyAsync()
    {
        // Reloads from the first page and then refreshes notifications, because a status change or
        // payment can change which orders are open.
        await ResetAndLoadAsync();
        await _notifications.RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(HasOrdersManage))]
    private async Task AdvanceOrder(SaleRow row)
    {
        if (!HasOrdersManage) return;
        // Returns with no change when SaleRow.Forward gives no next status or
        // SaleService.CanTransition rejects the move.
        if (SaleRow.Forward(row.Status) is not { } to || !SaleService.CanTransition(row.Status, to)) return;
        // The audit entry is written only after the status change returns, and it uses the
        // localized label of the new status.
        await _saleService.ChangeStatusAsync(row.Id, to);
        await _auditLogger.LogAsync("order.status", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_OrderStatus"), row.Sale.Sequence, StatusLabel(to)),
            nameof(Sale), row.Id);
        await ReloadAndNotifyAsync();
    }

    [RelayCommand(CanExecute = nameof(HasOrdersManage))]
    private async Task SendBackOrder(SaleRow row)
    {
        if (!HasOrdersManage) return;
        // Returns with no change when SaleRow.Backward gives no previous status or
        // SaleService.CanTransition rejects the move.
        if (SaleRow.Backward(row.Status) is not { } to || !SaleService.CanTransition(row.Status, to)) return;
        await _saleService.ChangeStatusAsync(row.Id, to);
        await _auditLogger.LogAsync("order.status", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_OrderStatus"), row.Sale.Sequence, StatusLabel(to)),
            nameof(Sale), row.Id);
        await ReloadAndNotifyAsync();
    }

    [RelayCommand(CanExecute = nameof(HasOrdersManage))]
    private async Task TakePayment(SaleRow row)
    {
        if (!HasOrdersManage) return;

        // Payments need an open shift.
        var shift = await _currentRegister.GetOpenShiftAsync(_session.OrganizationId);
        // Without an open shift, the user sees a message with only an accept button, and no
        // payment dialog opens.
        if (shift is null)
        {
            await _dialogs.ConfirmAsync(Loc.Get("Str_Orders_NoShiftTitle"), Loc.Get("Str_Orders_NoShiftMessage"),
                Loc.Get("Str_Common_Accept"), isDanger: false);
            return;
        }

        var payments = await _dialogs.ShowOrderPaymentDialogAsync(row, shift.Id);
        // A null result means the dialog was dismissed, so no payment is recorded and the list is
        // not reloaded.
        if (payments is null) return;
        // Each payment is added and then audited on its own, so the audit log gets one entry for
        // each amount.
        foreach (var payment in payments)
        {
            await _saleService.AddPaymentAsync(row.Id, payment);
            await _auditLogger.LogAsync("order.payment", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_OrderPayment"), payment.Amount, row.Sale.Sequence),
                nameof(Sale), row.Id);
        }
        await ReloadAndNotifyAsync();
    }

    [RelayCommand(CanExecute = nameof(HasOrdersManage))]
    private async Task DeliverOrder(SaleRow row)
    {
        if (!HasOrdersManage) return;
        // Delivery also needs an open shift, and it uses its own message when none is open.
        var shift = await _currentRegister.GetOpenShiftAsync(_session.OrganizationId);
        if (shift is null)
        {
            await _dialogs.ConfirmAsync(Loc.Get("Str_Orders_NoShiftTitle"), Loc.Get("Str_Orders_NoShiftDeliverMessage"),
                Loc.Get("Str_Common_Accept"), isDanger: false);
            return;
        }
        // The confirmation shows the order number and customer name. Declining it stops before
        // anything changes.
        if (!await _dialogs.ConfirmAsync(Loc.Get("Str_Orders_ConfirmDeliverTitle"),
                string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Orders_ConfirmDeliverMessage"), row.Number, row.CustomerName),
                Loc.Get("Str_Orders_Deliver"), isDanger: false)) return;
        var deliverySale = await _saleService.DeliverAsync(row.Id, shift.Id, default, _session.UserId); // attributes the sale to the signed-in user
        // Records both the order's sequence and the sequence of the delivery sale returned by
        // DeliverAsync.
        await _auditLogger.LogAsync("order.delivered", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_OrderDelivered"), row.Sale.Sequence, deliverySale.Sequence),
            nameof(Sale), row.Id);
        await ReloadAndNotifyAsync();
    }

    [RelayCommand(CanExecute = nameof(HasOrdersManage))]
    private async Task CancelOrder(SaleRow row)
    {
        if (!HasOrdersManage) return;
        // The message depends on whether money was paid. For example, AmountPaid 0 gives the plain
        // message, while any positive amount adds that amount and the row's currency code.
        var message = row.Sale.AmountPaid > 0
            ? string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Orders_ConfirmCancelPaidMessage"), row.Number, row.Sale.AmountPaid, row.CurrencyCode)
            : string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Orders_ConfirmCancelMessage"), row.Number);
        // Uses the danger style, unlike the delivery confirmation.
        if (!await _dialogs.ConfirmAsync(Loc.Get("Str_Orders_ConfirmCancelTitle"), message, Loc.Get("Str_Orders_Cancel"), isDanger: true))
            return;
        // The cancellation carries the signed-in user's id and a localized reason.
        await _saleService.CancelAsync(row.Id, _session.UserId, Loc.Get("Str_Orders_CancelledByUser"));
        await _auditLogger.LogAsync("order.cancelled", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Audit_OrderCancelled"), row.Sale.Sequence),
            nameof(Sale), row.Id);
        await ReloadAndNotifyAsync();
    }

    /// <summary>
    /// Read-only order detail sheet. Available to everyone (no capability gate) since it
    /// performs no mutation.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ShowDetail(SaleRow row)
    {
        await _dialogs.ShowOrderDetailAsync(row);
    }

    /// <summary>
    /// Searches the currencies loaded at initialization one by one. An unknown id gives an empty
    /// code.
    /// </summary>
    private string CodeOf(Guid currencyId) =>
        _currencies_List.FirstOrDefault(c => c.Id == currencyId)?.Code ?? string.Empty;

    /// <summary>
    /// Any status not named below, Cancelled included, gets the Cancelled label.
    /// </summary>
    private string StatusLabel(SaleFulfilment status) => Loc.Get(status switch
    {
        SaleFulfilment.Pending => "Str_Orders_StatusPending",
        SaleFulfilment.InProgress => "Str_Orders_StatusInProgress",
        SaleFulfilment.Ready => "Str_Orders_StatusReady",
        SaleFulfilment.Delivered => "Str_Orders_StatusDelivered",
        _ => "Str_Orders_StatusCancelled",
    });
}
