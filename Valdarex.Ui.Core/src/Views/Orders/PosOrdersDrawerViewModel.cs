/*
 * Loads the organization's open sales, looks up their customer names and currency codes in bulk,
 * and wraps each sale in a SaleRow that takes every displayed figure and action flag from the sale
 * itself. The view model keeps the full sorted list in _all and rebuilds the bound Rows from it
 * whenever the search text changes. Cancel runs through RunAsync, which shows an
 * InvalidOperationException as the error message and, on success, marks the drawer changed,
 * reloads and refreshes notifications. Edit asks before replacing a cart that already holds items,
 * hands the order to the cart and closes the drawer, reporting through RequestClose whether
 * anything changed.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// Backs the point-of-sale orders drawer — an open tray over the point of sale listing the
/// orders still open.
/// </summary>
/// <remarks>
/// Open sales only. Edit draws an order back into the working cart and closes the drawer;
/// Cancel goes through <see cref="OrderActions"/>.
/// </remarks>
public partial class PosOrdersDrawerViewModel : ObservableObject, IDialogViewModel
{
    private readonly ISaleRepository _sales;
    private readonly ICustomerRepository _customers;
    private readonly ICurrencyRepository _currencies;
    /// <summary>
    /// Its recall and cancel flows return a bool that this class reads as "an order changed";
    /// AfterAsync and Edit act only on true.
    /// </summary>
    private readonly OrderActions _actions;
    /// <summary>
    /// Read only in Edit, to decide whether recalling an order would overwrite items already in the
    /// cart.
    /// </summary>
    private readonly ICartService _cart;
    private readonly INotificationCenter _notifications;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Supplies the organization every query is scoped to and the orders.manage permission behind
    /// CanManage.
    /// </summary>
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    /// <summary>
    /// Every open sale from the last load, already sorted; Rows is always a filtered copy of it, so
    /// searching never fetches again. The list is replaced as a whole on each load.
    /// </summary>
    private List<SaleRow> _all = [];

    /// <summary>
    /// Bound to the search box; the generated setter calls OnSearchTextChanged, so each edit
    /// filters the list again.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Shown in the error band; cleared at the start of every Cancel or Edit, and set only by
    /// RunAsync from a refused action's message.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// True once an order changed — its owner reads this to refresh what depends on it.
    /// A close the cashier did not act in leaves it false, so nothing refreshes for nothing.
    /// </summary>
    public bool Changed { get; private set; }

    /// <summary>Gets the open sales, ordered by due date — undated last — then by number.</summary>
    public ObservableCollection<SaleRow> Rows { get; } = [];

    /// <summary>Gets a value indicating whether there is nothing to show — to the view's eye.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>Gets a value indicating whether the current user may act at all.</summary>
    public bool CanManage => _session.Can("orders.manage");

    /// <summary>
    /// Initializes a new instance of the <see cref="PosOrdersDrawerViewModel"/> class.
    /// </summary>
    /// <param name="sales">Open sales.</param>
    /// <param name="customers">Name resolution for the list and search.</param>
    /// <param name="currencies">Code resolution for each sale's own currency.</param>
    /// <param name="actions">The recall and cancel flows.</param>
    /// <param name="cart">The working cart, checked before Edit replaces it.</param>
    /// <param name="notifications">Refreshes the bell's alert about open sales.</param>
    /// <param name="dialogs">Prompt when a working cart would be replaced.</param>
    /// <param name="session">The authenticated actor.</param>
    /// <param name="loc">The shop's language, for the prompt's words.</param>
    public PosOrdersDrawerViewModel(
        ISaleRepository sales,
        ICustomerRepository customers,
        ICurrencyRepository currencies,
        OrderActions actions,
        ICartService cart,
        INotificationCenter notifications,
        IDialogService dialogs,
        ISessionService session,
        ILocalizationService loc)
    {
        _sales = sales;
        _customers = customers;
        _currencies = currencies;
        _actions = actions;
        _cart = cart;
        _notifications = notifications;
        _dialogs = dialogs;
        _session = session;
        _loc = loc;
    }

    /// <summary>Raised to close the drawer — true where something changed under it.</summary>
    public event Action<bool>? RequestClose;

    /// <inheritdoc/>
    public async Task InitializeAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        var org = _session.OrganizationId;
        var open = await _sales.GetOpenAsync(org);
        var currencies = await _currencies.GetAllAsync(org);
        // Maps currency id to code; a sale whose currency is not in this map gets an empty code on
        // its row.
        var codes = currencies.ToDictionary(c => c.Id, c => c.Code);

        // One lookup for the whole list, and only for the customers actually on the open
        // sales: resolving the whole picker would load every customer the shop has, to name
        // a handful of people.
        var names = await _customers.GetNamesAsync(
            org,
            open.Where(s => s.CustomerId.HasValue).Select(s => s.CustomerId!.Value).Distinct().ToList());

        // Undated sales sort as DateTime.MaxValue, so they fall after every dated one; ties go by
        // sequence. E.g. due 3 Mar #7, due 3 Mar #2 and undated #1 come out as #2, #7, #1. A sale
        // with no customer, or one whose id the lookup did not return, shows the N/A word.
        _all = [.. open
            .OrderBy(s => s.DueDate ?? DateTime.MaxValue)
            .ThenBy(s => s.Sequence)
            .Select(s => new SaleRow(s, s.CustomerId is { } id ? names.GetValueOrDefault(id, _loc.Get("Str_Common_NA")) : _loc.Get("Str_Common_NA"), codes.GetValueOrDefault(s.CurrencyId, string.Empty))
            {
                // The permission is read once per load and stamped on each row, so a change to the
                // session's rights shows only after the next load.
                CanAct = CanManage,
            })];

        // Applies the current search again, so a reload after an action keeps the cashier's query
        // in place.
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Shows the rows the search asks for — a customer name, an order number or an item.
    /// </summary>
    private void ApplyFilter()
    {
        // Dropping a leading '#' lets "#42" and "42" search alike; the number is then matched
        // ordinally against the formatted "#042", so "42" finds #042 and "4" finds #004, #042,
        // #104 and more.
        var query = SearchText.Trim().TrimStart('#');

        Rows.Clear();
        foreach (var row in _all)
        {
            // An empty query keeps every row. Names and items match case-insensitively in the
            // current culture; Summary holds only the first two items, so a sale's third item is
            // not found by search.
            if (query.Length == 0 ||
                row.CustomerName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                row.Number.Contains(query, StringComparison.Ordinal) ||
                (row.Summary.Length > 0 && row.Summary.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            {
                Rows.Add(row);
            }
        }

        // IsEmpty is computed from Rows and raises no change of its own, so the view is told here
        // after every rebuild.
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>Reloads once an order changed, and refreshes the bell's alert about it.</summary>
    private async Task AfterAsync(bool done)
    {
        // A refused or abandoned action changed nothing, so the list, the Changed flag and the
        // notifications stay as they were.
        if (!done)
        {
            return;
        }

        // Set before reloading; should the reload throw, Changed stays true and Close still
        // reports it.
        Changed = true;
        await LoadAsync();
        // Runs after the reload, so the bell is refreshed only once the drawer's own list is
        // current.
        await _notifications.RefreshAsync();
    }

    /// <summary>Runs an action, showing its refusal in the error band instead of throwing.</summary>
    private async Task RunAsync(Func<Task<bool>> action)
    {
        // Cleared first so a message from an earlier refusal does not linger over a successful
        // retry.
        ErrorMessage = string.Empty;
        try
        {
            await AfterAsync(await action());
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes the message; any other exception passes on to
            // the command. The list is not reloaded on this path.
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Hands the order to the working cart and closes the drawer, so the cashier can change
    /// what it holds and settle it again — the action a cashier reaches to amend an order
    /// rather than cancel it and start over.
    /// </summary>
    /// <remarks>
    /// A working cart already holding items of its own is not replaced silently: the cashier
    /// confirms first. Cancelling that prompt keeps the drawer open with the cart exactly as
    /// it was.
    /// </remarks>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Edit(SaleRow row)
    {
        ErrorMessage = string.Empty;

        // A cart with items but no Target needs confirming before it is replaced; an empty cart,
        // or one whose Target is set, is replaced without asking.
        var toBeReplaced = _cart.Items.Count > 0 && _cart.Target is null;
        if (toBeReplaced)
        {
            var confirmed = await _dialogs.ConfirmAsync(_loc.Get("Str_POS_OrdersReplaceCartTitle"), _loc.Get("Str_POS_OrdersReplaceCartMessage"), _loc.Get("Str_POS_OrdersReplaceCartConfirm"));
            if (!confirmed)
            {
                // Declining leaves the cart untouched and the drawer open, with Changed as it was.
                return;
            }
        }

        // Edit does not go through RunAsync, so the list is not reloaded; on true the drawer
        // closes instead, and on false nothing happens and the drawer stays open.
        if (await _actions.LoadIntoCartAsync(row, navigate: false))
        {
            // Set as well as passed, so Changed agrees with the value RequestClose carries.
            Changed = true;
            RequestClose?.Invoke(true);
        }
    }

    /// <summary>Cancels an order the customer no longer wants.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task CancelOrder(SaleRow row) => RunAsync(() => _actions.CancelAsync(row));

    /// <summary>
    /// Reports whether any action while the drawer was open changed an order, so closing after a
    /// cancel still tells the owner to refresh.
    /// </summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke(Changed);
}
