/*
 * Turns typed text into a flat list of grouped rows for a search popup, then opens the chosen
 * match. Each change to Text cancels the pending pass through the shared _cts. After the debounce,
 * a search runs on the thread pool, and Show rebuilds Rows from the returned groups. Arrow keys
 * and Enter work over that list, and Enter forces a fresh search before choosing. Opening a match
 * clears the palette, then either shows a ticket dialog or leaves a SearchRequest with the handoff
 * and navigates, unless the shell's navigation is locked.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Stock;

namespace Valdarex.Ui.Core.Views.Search;

/// <summary>One row of the flat palette list: a group header, a result or a
/// "view all" link.</summary>
public sealed record SearchRow(
    SearchRowKind Kind,
    string Title,
    string Subtitle = "",
    string Trailing = "",
    SearchResult? Result = null,
    SearchGroup? Group = null)
{
    public bool IsHeader => Kind == SearchRowKind.Header;

    /// <summary>
    /// Result and ViewAll rows are both selectable, so arrow keys, Enter and OpenAsync treat them
    /// alike and skip only headers.
    /// </summary>
    public bool IsSelectable => Kind != SearchRowKind.Header;

    public bool IsViewAll => Kind == SearchRowKind.ViewAll;

    public bool IsResult => Kind == SearchRowKind.Result;
}

/// <summary>What a row of the search list is: a group header, a result or a group's "view all" link.</summary>
public enum SearchRowKind { Header, Result, ViewAll }

/// <summary>
/// The header search palette: a debounced "find anything" box over the
/// business's own data, grouped by what it is, opening the right screen for
/// the match.
/// </summary>
public sealed partial class GlobalSearchViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each search resolves GlobalSearchService from a fresh scope created from this factory
    /// together with the session.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly IDialogService _dialogs;
    private readonly ISearchHandoff _handoff;

    /// <summary>
    /// Stays null until Attach is called; until then navigation counts as unlocked, and sections
    /// are refused unless SectionGate is set.
    /// </summary>
    private ShellViewModel? _shell;
    /// <summary>
    /// Token source of the newest pending search. OnTextChanged replaces it, and Clear and Dispose
    /// cancel it, which makes a running pass drop its result.
    /// </summary>
    private CancellationTokenSource? _cts;

    public GlobalSearchViewModel(
        IServiceScopeFactory scopes,
        ISessionService session,
        ILocalizationService loc,
        INavigationService navigation,
        IDialogService dialogs,
        ISearchHandoff handoff)
    {
        _scopes = scopes;
        _session = session;
        _loc = loc;
        _navigation = navigation;
        _dialogs = dialogs;
        _handoff = handoff;
        // A keystroke is debounced; Enter is a deliberate act and runs now.
        Debounce = TimeSpan.FromMilliseconds(300);
    }

    /// <summary>Keystroke debounce; <see cref="TimeSpan.Zero"/> runs inline.</summary>
    public TimeSpan Debounce { get; set; }

    public ObservableCollection<SearchRow> Rows { get; } = new();

    [ObservableProperty]
    private string _text = string.Empty;

    /// <summary>The popup is open while the palette has a query to show.</summary>
    [ObservableProperty] private bool _isOpen;

    [ObservableProperty] private bool _isLoading;

    [ObservableProperty] private bool _hasNoResults;

    /// <summary>"No results for “x”" when nothing matched.</summary>
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// An index into Rows, headers included; -1 means nothing is highlighted, and Enter then picks
    /// a match itself.
    /// </summary>
    [ObservableProperty] private int _selectedIndex = -1;

    /// <summary>
    /// Computed from Rows, whose changes do not raise this property, so Show and Clear raise it by
    /// hand.
    /// </summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>What the palette says it searches.</summary>
    public string Placeholder => _loc.Get("Str_Search_Placeholder");

    public void Attach(ShellViewModel shell) => _shell = shell;

    /// <summary>When set, decides the allowed sections instead of the shell.</summary>
    public Func<string, bool>? SectionGate { get; set; }

    /// <remarks>With no gate and no shell, no section is allowed.</remarks>
    private SearchContext Context() => new(
        key => SectionGate?.Invoke(key) ?? (_shell is not null && Shell.ShellGates.IsAllowed(_shell, key)),
        // The location the shell is currently viewing, if any.
        LocationId: _shell?.Viewing?.LocationId);

    /// <summary>
    /// Started fire-and-forget, so cancellation is swallowed here; RunAsync already turns other
    /// failures into an empty result.
    /// </summary>
    private async Task RunDebouncedAsync(string value, CancellationToken ct)
    {
        try
        {
            // A zero or negative Debounce starts the search at once.
            if (Debounce > TimeSpan.Zero)
                await Task.Delay(Debounce, ct);
            await RunAsync(value, ct);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke (or a clear) replaced this pass; it owns the
            // spinner and the status line from here.
        }
    }

    /// <summary>
    /// Only SubmitAsync passes force as true; it is handed unchanged to SearchAsync.
    /// </summary>
    internal async Task RunAsync(string value, CancellationToken ct, bool force = false)
    {
        GlobalSearchResult result;
        try
        {
            // Built on the calling thread before Task.Run, so the gate and the shell's viewed
            // location are read here rather than on the pool.
            var context = Context();
            // Runs on the thread pool in a scope of its own, disposed when the
            // search ends.
            result = await Task.Run(
                async () =>
                {
                    using var scope = _scopes.CreateScopeWithSession(_session);
                    return await scope.ServiceProvider
                        .GetRequiredService<GlobalSearchService>()
                        .SearchAsync(value, context, ct, force);
                },
                ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller so that a stale pass never reaches Show.
            throw;
        }
        catch (Exception)
        {
            // A failed query ends the spinner and shows the empty state,
            // rather than leaving the palette spinning.
            if (ct.IsCancellationRequested)
                return;
            // The trimmed text fills the "no results" message, so the empty state names what was
            // searched.
            Show(new GlobalSearchResult(value.Trim(), Array.Empty<SearchGroup>()));
            return;
        }

        // A result that lost the race to a newer keystroke is dropped rather
        // than painted over the one on screen.
        ct.ThrowIfCancellationRequested();
        Show(result);
    }

    private void Show(GlobalSearchResult result)
    {
        // For each group: its header, then its results, then a "view all" row when the group has
        // more and allows it. Two results with HasMore and CanViewAll give four rows, at indexes 0
        // to 3.
        Rows.Clear();
        foreach (var group in result.Groups)
        {
            Rows.Add(new SearchRow(SearchRowKind.Header, group.Title, Group: group));

            foreach (var item in group.Results)
                Rows.Add(new SearchRow(
                    SearchRowKind.Result, item.Title, item.Subtitle, item.Trailing,
                    Result: item, Group: group));

            if (group.HasMore && group.CanViewAll)
                Rows.Add(new SearchRow(
                    SearchRowKind.ViewAll, _loc.Get("Str_Search_ViewAll"), Group: group));
        }

        IsLoading = false;
        // Every group adds a header, so this is true only when no groups came back at all.
        HasNoResults = Rows.Count == 0;
        StatusText = HasNoResults
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Search_NoResults"), result.Text)
            : string.Empty;
        // Old indexes point into the list just replaced, so the highlight is reset.
        SelectedIndex = -1;
        OnPropertyChanged(nameof(HasRows));
        // Also runs on the failure path, so a failed query still opens the popup in its empty
        // state.
        IsOpen = true;
    }

    /// <summary>Arrow keys move over the selectable rows only: headers
    /// cannot be landed on.</summary>
    public void MoveSelection(int delta)
    {
        // For rows Header, R, R, ViewAll, Header, R, the selectable indexes are 1, 2, 3, 5. From 5
        // with delta +1, position 3 wraps to (3+1+4)%4=0, which is index 1. With no highlight, +1
        // lands on 1 and -1 on 5.
        var selectable = Rows.Select((row, i) => (row, i)).Where(x => x.row.IsSelectable)
            .Select(x => x.i).ToList();
        if (selectable.Count == 0) return;

        // Gives -1 when nothing is highlighted, so the first step starts from an end of the list.
        var position = selectable.IndexOf(SelectedIndex);
        var next = position < 0
            ? (delta > 0 ? 0 : selectable.Count - 1)
            : (position + delta + selectable.Count) % selectable.Count;
        SelectedIndex = selectable[next];
    }

    [RelayCommand]
    public void Dismiss() => Clear(keepText: false);

    private void Clear(bool keepText)
    {
        // Cancelling before emptying Rows stops an in-flight pass from repainting the popup.
        _cts?.Cancel();
        Rows.Clear();
        IsLoading = false;
        HasNoResults = false;
        StatusText = string.Empty;
        SelectedIndex = -1;
        IsOpen = false;
        OnPropertyChanged(nameof(HasRows));
        // Setting Text re-enters OnTextChanged, which calls Clear again with keepText true; the
        // Length check ends that loop. OnTextChanged passes keepText true so whitespace the user
        // typed is left alone.
        if (!keepText && Text.Length > 0)
            Text = string.Empty;
    }

    /// <summary>
    /// Enter: open the highlighted match, or otherwise the first sensible
    /// one. A fresh search runs first, so a keystroke younger than the
    /// debounce window cannot pick a match the screen is not showing.
    /// </summary>
    [RelayCommand]
    public async Task SubmitAsync()
    {
        var typed = Text.Trim();
        // Whitespace-only input does nothing, not even a search.
        if (typed.Length == 0) return;

        // An explicit highlight wins, headers being unreachable by keyboard.
        if (SelectedIndex >= 0 && SelectedIndex < Rows.Count && Rows[SelectedIndex].IsSelectable)
        {
            await OpenAsync(Rows[SelectedIndex]);
            return;
        }

        // Cancels any debounced pass so its later result cannot replace the forced one. The local
        // token is never cancelled, so RunAsync always ends in Show.
        _cts?.Cancel();
        using var cts = new CancellationTokenSource();
        await RunAsync(typed, cts.Token, force: true);

        // Read after the forced search has rebuilt Rows, so these are the matches for the text
        // just typed.
        var results = Rows.Where(r => r.IsResult).Select(r => r.Result!).ToList();

        // An exact product match goes straight to the product.
        var exact = results.FirstOrDefault(r => r.Kind == SearchGroupKind.Products && r.ExactMatch);
        if (exact is not null)
        {
            await OpenResultAsync(exact);
            return;
        }

        // A full ticket number with exactly one ticket behind it goes
        // straight to that ticket.
        var tickets = results.Where(r => r.Kind == SearchGroupKind.Tickets).ToList();
        // Both checks are needed: the typed text must pass IsFullTicketNumber, and the ticket
        // group must hold exactly one result.
        if (GlobalSearchService.IsFullTicketNumber(typed) && tickets.Count == 1)
        {
            await OpenResultAsync(tickets[0]);
            return;
        }

        // Falls back to the first selectable row in list order, which is usually the top group's
        // first result.
        var first = Rows.FirstOrDefault(r => r.IsSelectable);
        if (first is not null)
            await OpenAsync(first);
    }

    [RelayCommand]
    public async Task OpenAsync(SearchRow row)
    {
        // Accepts a null row, since the command parameter may be null.
        if (row is null || !row.IsSelectable) return;

        if (row.IsViewAll)
        {
            ViewAll(row.Group!);
            return;
        }
        await OpenResultAsync(row.Result!);
    }

    private async Task OpenResultAsync(SearchResult result)
    {
        // Clears first, which cancels searches, closes the popup and empties Text before any
        // dialog is awaited or navigation happens.
        Clear(keepText: false);

        // Read once, after Clear. Without an attached shell this counts as unlocked.
        var locked = _shell?.IsNavigationLocked ?? false;
        switch (result.Kind)
        {
            case SearchGroupKind.Tickets:
                // A ticket opens in its detail dialog, even while navigation
                // is locked.
                await _dialogs.ShowSaleDetailAsync(result.Id);
                break;

            case SearchGroupKind.Products:
                if (!locked) OpenProduct(result);
                break;

            case SearchGroupKind.Customers:
                if (!locked)
                {
                    _handoff.Leave(new SearchRequest(
                        SearchTarget.Customer, result.Id, result.Title));
                    _navigation.NavigateTo<CustomersViewModel>();
                }
                break;

            case SearchGroupKind.Screens:
                // A screen result with no Screen set does nothing.
                if (!locked && result.Screen is { } screen)
                    _navigation.NavigateTo(screen);
                break;
        }
    }

    /// <summary>A product opens in the catalog when the user may edit it;
    /// otherwise in the stock lookup, preselected on it; otherwise in the
    /// catalog filtered by its title.</summary>
    private void OpenProduct(SearchResult result)
    {
        // The order of checks sets precedence: catalog.manage, then inventory.view, then
        // catalog.view. A user with none of these gets nothing, though the palette is already
        // cleared.
        if (_session.Can("catalog.manage"))
        {
            _handoff.Leave(new SearchRequest(
                SearchTarget.Catalog, result.Id, result.Title));
            _navigation.NavigateTo<ProductCatalogViewModel>();
            return;
        }
        if (_session.Can("inventory.view"))
        {
            _handoff.Leave(new SearchRequest(
                SearchTarget.StockLookup, result.Id, result.Title));
            _navigation.NavigateTo<StockLookupViewModel>();
            return;
        }
        if (_session.Can("catalog.view"))
        {
            // No focus here: the match is found by its title through the
            // catalog filter.
            _handoff.Leave(new SearchRequest(SearchTarget.Catalog, null, result.Title));
            _navigation.NavigateTo<ProductCatalogViewModel>();
        }
    }

    /// <summary>"View all" carries the typed query into the destination's own
    /// filter.</summary>
    private void ViewAll(SearchGroup group)
    {
        // Captured before Clear empties Text.
        var query = Text.Trim();
        Clear(keepText: false);

        // Unlike tickets, "view all" does nothing while navigation is locked. Ticket and screen
        // groups have no case, so they open nothing.
        if (_shell?.IsNavigationLocked ?? false)
            return;
        switch (group.Kind)
        {
            case SearchGroupKind.Products:
                _handoff.Leave(new SearchRequest(SearchTarget.Catalog, null, query));
                _navigation.NavigateTo<ProductCatalogViewModel>();
                break;
            case SearchGroupKind.Customers:
                _handoff.Leave(new SearchRequest(SearchTarget.Customer, null, query));
                _navigation.NavigateTo<CustomersViewModel>();
                break;
        }
    }

    /// <summary>
    /// Cancels and disposes any pending pass; _cts keeps its reference.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
    }

    /// <summary>
    /// Runs on every change to Text via the generated property setter.
    /// </summary>
    partial void OnTextChanged(string value)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            Clear(keepText: true);
            return;
        }

        // The local copy keeps this pass tied to its own token even after a later keystroke
        // replaces _cts.
        var cts = _cts = new CancellationTokenSource();
        IsOpen = true;
        IsLoading = true;
        HasNoResults = false;
        // The task is discarded; RunDebouncedAsync absorbs cancellation itself.
        _ = RunDebouncedAsync(value, cts.Token);
    }
}
