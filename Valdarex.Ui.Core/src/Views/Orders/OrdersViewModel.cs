/*
 * Shows sales orders page by page, filtered by status, search text and sort, and optionally
 * limited to one customer. InitializeAsync loads currencies, builds the status and sort choices,
 * applies a status set earlier through FocusOn and a customer passed in through the inventory
 * flow, and then runs the first load. LoadPageAsync gets either the customer's page or the general
 * page, looks up all customer names for the page in one query, and builds the rows. The order
 * commands hand their work to OrderActions, and when an action succeeds they reload from the first
 * page and refresh notifications.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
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
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Valdarex.Ui.Core.Views.Orders
{
    public partial class OrdersViewModel : PagedListViewModelBase
    {
        private readonly ISaleRepository _sales;
        private readonly ICustomerRepository _customers;
        private readonly ICurrencyRepository _currencyRepository;
        private readonly ICartService _cart;
        private readonly INavigationService _navigation;
        private readonly IDialogService _dialogs;
        private readonly INotificationCenter _notifications;
        private readonly ISessionService _session;
        /// <summary>
        /// Optional. When it is null, no customer is passed in at initialization.
        /// </summary>
        private readonly IInventoryFlow? _flow;
        /// <summary>
        /// Built once with the same repositories and services this view model uses, so both work on
        /// the same cart, session and dialogs.
        /// </summary>
        private readonly OrderActions _actions;

        /// <summary>
        /// When set, LoadPageAsync queries only this customer's sales. CustomerFilterName holds the
        /// name that is shown for it.
        /// </summary>
        private Guid? _customerFilterId;

        public bool HasCustomerFilter => _customerFilterId is not null;

        [ObservableProperty]
        private string _customerFilterName = null!;

        [ObservableProperty]
        private string _searchText = null!;

        [ObservableProperty]
        private StatusOption _selectedStatus = null!;

        [ObservableProperty]
        private SortOption _selectedSort = null!;

        /// <summary>
        /// Read once by InitializeAsync and then cleared.
        /// </summary>
        private SaleFulfilment? _initialStatus;
        /// <summary>
        /// Stays empty until InitializeAsync runs, so until then CodeOf gives an empty code for
        /// every sale.
        /// </summary>
        private IReadOnlyList<Currency> _currencies = Array.Empty<Currency>();

        [RelayCommand]
        private async Task ClearCustomerFilterAsync()
        {
            // Clearing the id removes the customer scope, and the reload below starts again at the
            // first page.
            _customerFilterId = null;
            CustomerFilterName = string.Empty;
            OnPropertyChanged("HasCustomerFilter");
            await ResetAndLoadAsync();
        }

        /// <summary>
        /// Posiciona el filtro de estado en una categoría antes de cargar.
        /// </summary>
        public void FocusOn(SaleFulfilment status)
        {
            // Only takes effect if InitializeAsync runs after this call, because InitializeAsync
            // reads the value and then clears it.
            _initialStatus = status;
        }

        public OrdersViewModel(
            ISaleRepository sales, ISaleService saleService, ICustomerRepository customers,
            ICurrencyRepository currencies, ICurrentRegister currentRegister,
            IProductRepository productRepo, ILotMovementRepository lotMovementRepo,
            ICartService cart, INavigationService navigation, IDialogService dialogs,
            INotificationCenter notifications, ISessionService session,
            Valdarex.Audit.Abstractions.IAuditLogger auditLogger,
            Valdarex.Ui.Core.Localization.ILocalizationService loc,
            IInventoryFlow? flow = null)
            : base(20, loc)
        {
            _sales = sales;
            _customers = customers;
            _currencyRepository = currencies;
            _cart = cart;
            _navigation = navigation;
            _dialogs = dialogs;
            _notifications = notifications;
            _session = session;
            _flow = flow;

            _actions = new OrderActions(_sales, saleService, _currencyRepository, currentRegister, productRepo,
                lotMovementRepo, _cart, _navigation, _dialogs, _session, auditLogger, loc);

            // Gives the filters non-null starting values. At this point AutoReload has not been
            // registered; that only happens in InitializeAsync.
            CustomerFilterName = string.Empty;
            SearchText = string.Empty;
        }

        public ObservableCollection<SaleRow> Rows { get; } = new();

        public ObservableCollection<StatusOption> StatusOptions { get; } = new();

        public ObservableCollection<SortOption> SortOptions { get; } = new();

        public async Task InitializeAsync()
        {
            _currencies = await _currencyRepository.GetAllAsync(_session.OrganizationId);

            StatusOptions.Clear();
            // The first choice has a null value. LoadPageAsync treats it the same as Pending, so
            // both show every open state.
            StatusOptions.Add(new StatusOption(null, Loc.Get("Str_Orders_FilterOpen")));
            StatusOptions.Add(new StatusOption(SaleFulfilment.Pending, Loc.Get("Str_Orders_StatusPending")));
            StatusOptions.Add(new StatusOption(SaleFulfilment.Delivered, Loc.Get("Str_Orders_StatusDelivered")));
            StatusOptions.Add(new StatusOption(SaleFulfilment.Cancelled, Loc.Get("Str_Orders_StatusCancelled")));
            var focus = _initialStatus;
            // Picks the option that matches the focused status. A status with no option, such as
            // Confirmed, or no focus at all, falls back to the first option.
            SelectedStatus = StatusOptions.FirstOrDefault(o => o.Value == focus) ?? StatusOptions[0];
            _initialStatus = null;

            SortOptions.Clear();
            SortChoices.AddBoth(SortOptions, Loc, "dueDate", "Str_Common_SortFieldDueDate", SortKind.Upcoming);
            SortChoices.AddBoth(SortOptions, Loc, "createdAt", "Str_Common_SortFieldDate", SortKind.Date);
            SortChoices.AddBoth(SortOptions, Loc, "total", "Str_Common_SortFieldTotal", SortKind.Number);
            // The default sort is the first entry in SortOptions after the AddBoth calls above.
            SelectedSort = SortOptions[0];

            var flowReq = _flow?.TakePending("pedidos");
            // Applies the customer scope only when the pending flow request carries a customer id.
            if (flowReq?.CustomerId is { } fCustomerId)
            {
                var customerId = fCustomerId;
                _customerFilterId = customerId;
                var names = await _customers.GetNamesAsync(_session.OrganizationId, new[] { customerId });
                // If the name lookup does not return the customer, the filter is still applied but
                // shows an empty name.
                CustomerFilterName = names.GetValueOrDefault(customerId, string.Empty);
                OnPropertyChanged("HasCustomerFilter");
            }

            // Registered only after every filter has its starting value, so the single first load
            // is the call at the end of this method.
            AutoReload(nameof(SearchText), nameof(SelectedStatus), nameof(SelectedSort));
            MarkInitialized();
            await ResetAndLoadAsync();
        }

        protected override async Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append)
        {
            // The set of open states. Pending and the null option both query all three; for
            // example, choosing Pending also lists InProgress and Ready sales.
            var statuses = new[] { SaleFulfilment.Pending, SaleFulfilment.InProgress, SaleFulfilment.Ready };
            // Any other chosen status is queried alone; for example, Delivered gives the filter
            // [Delivered].
            IReadOnlyList<SaleFulfilment> filter = SelectedStatus?.Value is { } st && st != SaleFulfilment.Pending
                ? new[] { st }
                : statuses;

            // Both queries take the same paging, filter, search and sort arguments. With no sort
            // selected, the sort value is null and descending is false.
            var result = _customerFilterId is { } customerId
                ? await _sales.GetPageForCustomerAsync(_session.OrganizationId, customerId, skip, PageSize, filter, SearchText,
                    SelectedSort?.Value, SelectedSort?.Descending ?? false)
                : await _sales.GetPageAsync(_session.OrganizationId, skip, PageSize, filter, SearchText,
                    SelectedSort?.Value, SelectedSort?.Descending ?? false);

            // Collects the distinct customer ids on the page so that all names come from one query
            // instead of one query per row.
            var customerIds = result.Items
                .Where(s => s.CustomerId.HasValue)
                .Select(s => s.CustomerId!.Value)
                .Distinct()
                .ToList();
            var names = await _customers.GetNamesAsync(_session.OrganizationId, customerIds);

            // A new search or reload replaces the rows, while loading more appends to them.
            if (!append)
            {
                Rows.Clear();
            }

            foreach (var sale in result.Items)
            {
                // A sale with no customer, or whose name was not found, shows the localized
                // not-available label.
                var row = new SaleRow(sale,
                    sale.CustomerId.HasValue ? names.GetValueOrDefault(sale.CustomerId.Value,
                        Loc.Get("Str_Common_NA")) : Loc.Get("Str_Common_NA"),
                    CodeOf(sale.CurrencyId));
                if (sale.CustomerId is { } id)
                {
                    // Only rows that have a customer get this action, and it captures that row's
                    // id.
                    row.OpenCustomer = () => OpenCustomerAsync(id);
                }

                Rows.Add(row);
            }

            // Returns the number of rows added and the total count from the query, for the base
            // class paging.
            return (result.Items.Count, result.TotalCount);
        }

        public bool HasOrdersManage => _session.Can("orders.manage");

        [RelayCommand(CanExecute = nameof(HasOrdersManage))]
        private void NewOrder()
        {
            // Checks the permission again inside the body, so the cart is never cleared without
            // it.
            if (!HasOrdersManage) return;
            // Empties the cart so the POS opens with a new order.
            _cart.Clear();
            _navigation.NavigateTo<PosViewModel>();
        }

        /// <summary>
        /// Entregado o cancelado: se abre el detalle.
        /// Los demás estados se cargan en el POS.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasOrdersManage), AllowConcurrentExecutions = true)]
        private async Task EditOrderAsync(SaleRow row)
        {
            if (!HasOrdersManage) return;
            // Delivered and cancelled orders are closed, so they are only viewed; all other states
            // go to the POS.
            if (row.Status is SaleFulfilment.Delivered or SaleFulfilment.Cancelled)
            {
                await _dialogs.ShowOrderDetailAsync(row);
            }
            else
            {
                await LoadIntoCartAsync(row);
            }
        }

        /// <summary>
        /// Vuelca el pedido al carrito del POS.
        /// </summary>
        private Task LoadIntoCartAsync(SaleRow row) => _actions.LoadIntoCartAsync(row, true);

        /// <summary>
        /// Reloads from the first page and then refreshes notifications, because an action can
        /// change which orders are open.
        /// </summary>
        private async Task ReloadAndNotifyAsync()
        {
            await ResetAndLoadAsync();
            await _notifications.RefreshAsync();
        }

        [RelayCommand(CanExecute = nameof(HasOrdersManage))]
        private async Task TakePaymentAsync(SaleRow row)
        {
            // The list is reloaded only when the action reports success, so a cancelled dialog or
            // failed payment leaves it as it is.
            if (await _actions.TakePaymentAsync(row, false))
            {
                await ReloadAndNotifyAsync();
            }
        }

        [RelayCommand(CanExecute = nameof(HasOrdersManage))]
        private async Task DeliverOrderAsync(SaleRow row)
        {
            if (await _actions.CloseAsync(row))
            {
                await ReloadAndNotifyAsync();
            }
        }

        [RelayCommand(CanExecute = nameof(HasOrdersManage))]
        private async Task CancelOrderAsync(SaleRow row)
        {
            if (await _actions.CancelAsync(row))
            {
                await ReloadAndNotifyAsync();
            }
        }

        private async Task OpenCustomerAsync(Guid customerId)
        {
            var customer = await _customers.GetByIdAsync(customerId);
            // If the customer is not found, nothing is shown.
            if (customer is not null)
            {
                await _dialogs.ShowCustomerHistoryAsync(customer);
            }
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task OpenCustomer(SaleRow row)
        {
            // Does nothing for a null row or for a sale with no customer.
            if (row?.OpenCustomer is { } action) await action();
        }

        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task ShowDetailAsync(SaleRow row) => await _dialogs.ShowOrderDetailAsync(row);

        /// <summary>
        /// A currency id that is not in the list loaded at initialization gives an empty code.
        /// </summary>
        private string CodeOf(Guid currencyId) =>
            _currencies.FirstOrDefault(c => c.Id == currencyId)?.Code ?? string.Empty;
    }
}
