/*
 * Backs the expenses screen: it loads the expenses that apply to the chosen date range, filters,
 * sorts and totals them, and runs the add, edit, delete, register-recurring, stop and print
 * actions. Every action that changes data ends with LoadAsync, which fetches currencies, expenses
 * and series rows again, rebuilds Expenses and Total, and refreshes the pending-recurring texts.
 * Changes to the sort, the dates or the fixed-only filter also call LoadAsync, but only after
 * InitializeAsync has set _initialized, so InitializeAsync must run first. The currency code map
 * and base currency id that LoadAsync fills are later read by BaseCode and AddExpense.
 */
using System.Collections.ObjectModel;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// Gastos del período con su totalizador, alta/edición por diálogo, alta y baja de
/// fijos.
/// </summary>
public partial class ExpensesViewModel : ObservableObject, IRemoteChangesAware
{
    private readonly IExpenseService _expenseService;
    private readonly IExpenseRepository repo;
    private readonly IExpenseCategoryRepository _categoryRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IExchangeRateRepository _exchangeRateRepo;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ILocalizationService loc;
    private readonly IFixedExpenseService _fixedService;
    private Guid? _baseCurrencyId;
    /// <summary>
    /// Maps each currency id to its code. LoadAsync replaces it on every load, and BaseCode reads
    /// from it.
    /// </summary>
    private Dictionary<Guid, string> _codes = new();
    /// <summary>
    /// Stays false until InitializeAsync has filled the sort options, so that property changes made
    /// during setup don't start loads of their own.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Every load runs through this object, whether it comes from a property change, a command or a
    /// remote change.
    /// </summary>
    private readonly SerialReload _loads = new();

    public ExpensesViewModel(
        IExpenseService expenseService,
        IExpenseRepository expenseRepo,
        IExpenseCategoryRepository categoryRepo,
        ICurrencyRepository currencyRepo,
        IExchangeRateRepository exchangeRateRepo,
        IDialogService dialogService,
        ISessionService session,
        IPrintService printService,
        ILocalizationService loc,
        IFixedExpenseService fixedService)
    {
        _expenseService = expenseService;
        repo = expenseRepo;
        _categoryRepo = categoryRepo;
        _currencyRepo = currencyRepo;
        _exchangeRateRepo = exchangeRateRepo;
        _dialogService = dialogService;
        _session = session;
        _printService = printService;
        this.loc = loc;
        _fixedService = fixedService;
    }

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private decimal _total;

    [ObservableProperty]
    private SortOption? _selectedSort;

    /// <summary>
    /// Starts on the first day of the current month. Assigning the field directly doesn't fire the
    /// change hook.
    /// </summary>
    [ObservableProperty]
    private DateTime? _dateFrom = new DateTime(LocalDay.Today.Year, LocalDay.Today.Month, 1);

    [ObservableProperty]
    private DateTime? _dateTo =
        new DateTime(LocalDay.Today.Year, LocalDay.Today.Month, 1).AddMonths(1).AddDays(-1);

    [ObservableProperty]
    private bool _onlyFixed;

    /// <summary>
    /// Aviso sobre los gastos fijos pendientes; vacío si no hay nada pendiente.
    /// </summary>
    [ObservableProperty]
    private string _pendingNotice = string.Empty;

    public bool HasPendingNotice => PendingNotice.Length > 0;

    /// <summary>Texto del botón «Registrar fijos de …», vacío si no toca.</summary>
    [ObservableProperty]
    private string _registerFixedText = string.Empty;

    /// <summary>
    /// Mensaje del último alta o edición que el POS rechazó; vacío si no hay.
    /// </summary>
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool HasError => ErrorMessage.Length > 0;

    public ObservableCollection<ExpenseRow> Expenses { get; } = new();

    public ObservableCollection<SortOption> SortOptions { get; } = new();

    /// <summary>Código de la moneda base, para rotular totales.</summary>
    public string BaseCode =>
        _baseCurrencyId is { } id && _codes.TryGetValue(id, out var c) ? c : string.Empty;

    /// <summary>Código del gasto o vacío si la moneda no se cargó.</summary>
    private string Code(Guid currencyId) =>
        _codes.TryGetValue(currencyId, out var c) ? c : string.Empty;

    private string Amount(decimal amount, Guid currencyId) =>
        ($"{amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} " + Code(currencyId)).TrimEnd();

    /// <summary>
    /// One listed expense: its amount as typed, and what it takes out of the range in the base
    /// currency. Only a row of a series that still repeats may be stopped.
    /// </summary>
    private ExpenseRow RowOf(Expense e, DateOnly from, DateOnly to, HashSet<Guid> repeating)
    {
        var inPeriod = ExpenseAllocation.AmountIn(e, from, to);
        var isFixed = e.FixedSeriesId is { } series && repeating.Contains(series);
        return new ExpenseRow(e,
            e.Date.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
            e.Description,
            e.Category?.Name ?? string.Empty,
            e.FixedSeriesId is null ? string.Empty : RecurrenceLabels.OfText(e.Recurrence, loc),
            Amount(e.Amount, e.CurrencyId),
            ($"{inPeriod.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} " + BaseCode).TrimEnd(),
            inPeriod,
            isFixed,
            isFixed && HasExpensesManage);
    }

    partial void OnSelectedSortChanged(SortOption? value)
    {
        // The first SelectedSort assignment in InitializeAsync happens while _initialized is still
        // false, so it doesn't start a second load next to the one InitializeAsync starts.
        if (_initialized) _ = LoadAsync();
    }

    partial void OnDateFromChanged(DateTime? value)
    {
        if (_initialized) _ = LoadAsync();
    }

    partial void OnDateToChanged(DateTime? value)
    {
        if (_initialized) _ = LoadAsync();
    }

    partial void OnOnlyFixedChanged(bool value)
    {
        if (_initialized) _ = LoadAsync();
    }

    /// <summary>
    /// HasPendingNotice is computed from PendingNotice, so bindings need this extra notification.
    /// </summary>
    partial void OnPendingNoticeChanged(string value) => OnPropertyChanged(nameof(HasPendingNotice));

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Fills the sort choices, picks the first one, enables the change hooks and only then does the
    /// first load.
    /// </summary>
    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, loc, "date", "Str_Common_SortFieldDate", SortKind.Date);
        SortChoices.AddBoth(SortOptions, loc, "amount", "Str_Common_SortFieldAmount", SortKind.Number);
        SortChoices.AddBoth(SortOptions, loc, "description", "Str_Common_SortFieldDescription", SortKind.Text);
        SelectedSort = SortOptions[0];
        _initialized = true;
        await LoadAsync();
    }

    /// <summary>
    /// Remote changes are not reloaded before initialization or while a load is running.
    /// </summary>
    public bool CanReloadAfterRemoteChanges => _initialized && !IsLoading;

    public Task ReloadAfterRemoteChangesAsync() => LoadAsync();

	    private async Task LoadAsync() => await _loads.RunAsync(async () =>
        {
            IsLoading = true;
            try
            {
                var organizationId = _session.OrganizationId;
                // An empty date picker counts as today.
                var from = DateOnly.FromDateTime((DateFrom ?? LocalDay.Today).Date);
                var to = DateOnly.FromDateTime((DateTo ?? LocalDay.Today).Date);
                var currencies = await _currencyRepo.GetAllAsync(organizationId, true);
                // ToDictionary throws if two currencies share an Id. The map includes whatever
                // currencies the 'true' argument asks the repository for.
                _codes = currencies.ToDictionary(c => c.Id, c => c.Code);
                // When no currency is marked as base, this stays null: BaseCode is then empty and
                // AddExpense stores a rate of 1.
                _baseCurrencyId = currencies.FirstOrDefault(c => c.IsBase)?.Id;

	                // A reversed range, with To before From, gives an empty list without asking
	                // the repository.
	                var applying = to < from
	                    ? Array.Empty<Expense>()
	                    : await repo.GetApplyingAsync(organizationId, from, to);
	                if (OnlyFixed)
	                {
	                    var fixedRows = new List<Expense>();
	                    fixedRows.AddRange(applying.Where(h => h.IsFixed));
	                    applying = fixedRows;
	                }

	                var series = await repo.GetSeriesRowsAsync(organizationId);
	                // Ids of the series whose head is still fixed, i.e. still repeating. RowOf
	                // gets this set for every row.
	                var repeating = FixedExpenses.Heads(series).Where(h => h.IsFixed)
	                    .Select(h => h.FixedSeriesId!.Value).ToHashSet();
	                var rows = applying.Select(e => RowOf(e, from, to, repeating));

	                // An unknown or missing sort value falls back to ordering by the expense date.
	                IEnumerable<ExpenseRow> ordered = SelectedSort?.Value switch
	                {
	                    "amount" => Order(rows, r => r.InPeriod),
	                    "description" => Order(rows, r => r.Description),
	                    _ => Order(rows, r => r.Source.Date),
	                };

                var list = ordered.ToList();
                Expenses.Clear();
                foreach (var row in list)
                {
                    Expenses.Add(row);
                }

                // The total covers only the rows shown, so the fixed-only filter changes it too.
                Total = list.Sum(r => r.InPeriod);

                // Pending months are counted from today, not from the chosen range.
                var pending = await _fixedService.GetPendingAsync(organizationId, DateOnly.FromDateTime(LocalDay.Today));
                PendingNotice = await FixedExpensesNotice.TextAsync(_fixedService, _session, loc) ?? string.Empty;
                // The button text is set only when a month is pending and the user may create
                // expenses. It names the first pending month, the one RegisterFixed will register.
                RegisterFixedText = pending.Count > 0 && HasExpensesCreate
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        loc.Get("Str_Expenses_RegisterFixed"), FixedExpensesNotice.MonthName(pending[0].Month, loc))
                    : string.Empty;
                // CanRegisterFixed is derived from RegisterFixedText, so both the property and the
                // command's CanExecute have to be raised by hand.
                OnPropertyChanged(nameof(CanRegisterFixed));
                RegisterFixedCommand.NotifyCanExecuteChanged();

                // BaseCode reads plain fields that changed during the load, so nothing else
                // notifies it.
                OnPropertyChanged(nameof(BaseCode));
            }
            finally
            {
                IsLoading = false;
            }
        });

    /// <summary>Ordena las filas con la ordenación elegida.</summary>
    private IEnumerable<ExpenseRow> Order<TKey>(IEnumerable<ExpenseRow> rows, Func<ExpenseRow, TKey> key) =>
        (SelectedSort?.Descending ?? true) ? rows.OrderByDescending(key) : rows.OrderBy(key);

    public bool HasExpensesManage => _session.Can("expenses.manage");

    public bool HasExpensesCreate => _session.Can("expenses.create");

    public bool HasReportsExport => _session.Can("reports.export");

    /// <summary>
    /// Alta de un gasto por diálogo, a la cotización vigente si la moneda no es la base;
    /// si el POS lo rechaza, el mensaje se muestra en <see cref="ErrorMessage"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasExpensesCreate))]
    private async Task AddExpense()
    {
        ErrorMessage = string.Empty;
        var organizationId = _session.OrganizationId;
        var currenciesCatalog = await _currencyRepo.GetAllAsync(organizationId, false);
        var categories = await _categoryRepo.GetAllAsync(organizationId, false);
        var draft = await _dialogService.ShowExpenseDialogAsync(currenciesCatalog, categories, null);
        if (draft == null) return;

        var date = draft.Date ?? DateOnly.FromDateTime(LocalDay.Today);
        try
        {
            decimal rate;
            // The rate is 1 when the expense is already in base currency or no base currency is
            // known. Otherwise the current rate is used, and 1 again if none exists. For example,
            // a current rate of 1.25 is stored as AppliedRate 1.25.
            if (draft.CurrencyId == _baseCurrencyId || _baseCurrencyId == null)
            {
                rate = 1m;
            }
            else
            {
                // The null base case took the branch above, so _baseCurrencyId has a value here.
                var current = await _exchangeRateRepo.GetCurrentAsync(organizationId, draft.CurrencyId, _baseCurrencyId!.Value);
                rate = current?.Rate ?? 1m;
            }

            // The id is made here so a new recurring expense can use it as its own FixedSeriesId,
            // making it the head of its series.
            var id = Guid.NewGuid();
            var fixedExpense = draft.Repeats;
            await _expenseService.CreateAsync(new Expense
            {
                Id = id,
                OrganizationId = organizationId,
                ShiftId = null,
                CategoryId = draft.CategoryId,
                Description = draft.Description,
                Amount = draft.Amount,
                CurrencyId = draft.CurrencyId,
                AppliedRate = rate,
                Date = draft.Period == ExpensePeriod.Month ? new DateOnly(date.Year, date.Month, 1) : date,
                Period = draft.Period,
                IsFixed = fixedExpense,
                FixedUntil = fixedExpense
                    ? (draft.RepeatUntil is { } until
                        ? (draft.Period == ExpensePeriod.Month ? FixedExpenses.LastOf(until) : until)
                        : null)
                    : null,
                Recurrence = fixedExpense ? draft.Recurrence ?? RecurrenceRule.Monthly.ToString() : null,
                FixedSeriesId = fixedExpense ? id : null,
            });
        }
        catch (ExpenseRuleException)
        {
            // Only ExpenseRuleException is shown to the user, and the list is not reloaded after a
            // rejection. Other exceptions leave the method.
            ErrorMessage = loc.Get("Str_Expenses_ValidationError");
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Edita la descripción, la categoría y el importe de un gasto. Si el POS rechaza
    /// el cambio, el mensaje se muestra en <see cref="ErrorMessage"/>.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task EditExpense(ExpenseRow row)
    {
        // Repeats the permission check for calls that bypass the command's CanExecute.
        if (!HasExpensesManage) return;
        ErrorMessage = string.Empty;
        var organizationId = _session.OrganizationId;
        var currenciesCatalog = await _currencyRepo.GetAllAsync(organizationId, true);
        var categories = await _categoryRepo.GetAllAsync(organizationId, false);
        var draft = await _dialogService.ShowExpenseDialogAsync(currenciesCatalog, categories, row.Source);
        if (draft == null) return;

        try
        {
            // Only description, category and amount are passed to the update. Date, currency, rate
            // and recurrence settings from the dialog are ignored.
            await _expenseService.UpdateAsync(row.Source.Id,
                draft.Description, draft.CategoryId, draft.Amount);
        }
        catch (ExpenseRuleException)
        {
            ErrorMessage = loc.Get("Str_Expenses_ValidationError");
            return;
        }
        await LoadAsync();
    }

    /// <summary>
    /// Borra un gasto. Si es fijo y el servicio lo indica, se pregunta si se borra sólo
    /// ese mes o si además se deja de repetir.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task DeleteExpense(ExpenseRow row)
    {
        if (!HasExpensesManage) return;
        // A non-recurring expense gets a plain confirmation and is deleted through the expense
        // service instead of the fixed-expense service.
        if (!row.IsFixed)
        {
            if (!await _dialogService.ConfirmAsync(loc.Get("Str_Expenses_ConfirmDeleteTitle"),
                    loc.Get("Str_Expenses_ConfirmDeleteMessage"),
                    loc.Get("Str_Common_Delete"), destructive: true))
            {
                return;
            }
            await _expenseService.DeleteAsync(row.Source.Id);
            await LoadAsync();
            return;
        }

        var stopSeries = false;
        // The fixed-expense service decides whether the user must choose between deleting just
        // this month and also stopping the series.
        if (await _fixedService.NeedsStopChoiceAsync(row.Source.Id))
        {
            var choice = await _dialogService.ChooseAsync(loc.Get("Str_Expenses_ConfirmDeleteTitle"),
                loc.Get("Str_Expenses_ConfirmDeleteHeadMessage"),
                loc.Get("Str_Expenses_DeleteOnlyMonth"),
                loc.Get("Str_Expenses_DeleteAndStop"));
            // Closing the choice dialog cancels. The second option also stops the series, and the
            // first deletes only this entry.
            if (choice == ConfirmChoice.Cancel) return;
            stopSeries = choice == ConfirmChoice.Second;
        }
        else
        {
            if (!await _dialogService.ConfirmAsync(loc.Get("Str_Expenses_ConfirmDeleteTitle"),
                    loc.Get("Str_Expenses_ConfirmDeleteMessage"),
                    loc.Get("Str_Common_Delete"), destructive: true))
            {
                return;
            }
        }
        // Both paths for recurring expenses end here. stopSeries stays false when the plain
        // confirmation was used.
        await _fixedService.DeleteAsync(row.Source.Id, stopSeries);
        await LoadAsync();
    }

    public bool CanRegisterFixed => RegisterFixedText.Length > 0;

    /// <summary>
    /// Registra los gastos fijos del primer mes pendiente con las líneas que devuelve
    /// el diálogo.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRegisterFixed))]
    private async Task RegisterFixed()
    {
        // CanExecute depends only on the button text, so the create permission is checked again
        // here.
        if (!HasExpensesCreate) return;
        var organizationId = _session.OrganizationId;
        var today = DateOnly.FromDateTime(LocalDay.Today);
        // The pending months are fetched again at click time, because the list computed by the
        // last load may be out of date. If nothing is pending now, the command does nothing.
        var pending = await _fixedService.GetPendingAsync(organizationId, today);
        if (pending.Count == 0) return;

        var currenciesCatalog = await _currencyRepo.GetAllAsync(organizationId, true);
        var lines = await _dialogService.ShowRegisterFixedExpensesDialogAsync(pending[0], currenciesCatalog);
        // Null lines mean the dialog was cancelled.
        if (lines == null) return;

        await _fixedService.RegisterMonthAsync(organizationId, pending[0].Month, lines, today);
        await LoadAsync();
    }

    /// <summary>Deja de repetir un gasto fijo, previa confirmación.</summary>
    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task StopRepeating(ExpenseRow row)
    {
        // Rows whose CanStop is false are ignored even if the command gets called.
        if (!HasExpensesManage || !row.CanStop) return;
        if (!await _dialogService.ConfirmAsync(loc.Get("Str_Expenses_StopRepeatTitle"),
                loc.Get("Str_Expenses_StopRepeatMessage"),
                loc.Get("Str_Expenses_StopRepeat"), destructive: false))
        {
            return;
        }
        await _fixedService.StopRepeatingAsync(row.Source.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Cabecera y filas de la lista para imprimir, con los mismos títulos y textos con
    /// los que se ven en pantalla.
    /// </summary>
    public (IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        // Column order here must match the cell order built for each row below.
        var header = new[]
        {
            loc.Get("Str_Expenses_ColDate"),
            loc.Get("Str_Expenses_ColDescription"),
            loc.Get("Str_Expenses_Category"),
            loc.Get("Str_Expenses_ColOrigin"),
            loc.Get("Str_Expenses_ColAmount"),
            loc.Get("Str_Expenses_ColInPeriod"),
        };
        // Uses the rows as currently shown, so the printout keeps the screen's filter and sort.
        var rows = Expenses.Select(e => (IReadOnlyList<string>)new[]
        {
            e.DateText,
            e.Description,
            e.Category,
            e.Origin,
            e.AmountText,
            e.InPeriodText,
        }).ToList();
        return (header, rows);
    }

    [RelayCommand(CanExecute = nameof(HasReportsExport))]
    private void Print()
    {
        if (!HasReportsExport) return;
        var (header, rows) = GetPrintableListing();
        // TrimEnd drops the trailing space left when no base currency code is known.
        var subtitle = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "{0:d} - {1:d} · {2} {3:N2} {4}",
                DateFrom ?? LocalDay.Today, DateTo ?? LocalDay.Today,
                loc.Get("Str_Expenses_TotalPeriod"), Total, BaseCode)
            .TrimEnd();
        var title = loc.Get("Str_Expenses_Title");
        // The listing's title is also passed to the print service as the second argument.
        _printService.Print(ListingPrintDocumentBuilder.Build(title, subtitle, header, rows, false), title);
    }
}
