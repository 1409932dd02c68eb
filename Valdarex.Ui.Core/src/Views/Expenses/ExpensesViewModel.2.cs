using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.ViewModels;

namespace Valdarex.Ui.Core.Views.Expenses;

/// <summary>
/// List + register of today's cash outflows. UI/ObservableObject only.
/// When no shift is open the list is still browsable (with a hint) but adding is
/// disabled: <see cref="IExpenseRepository.SaveAsync"/> gets a ShiftId, so we never
/// invent one or write a broken ledger row. CUP is the comparable total; every row
/// records its exact currency+rate (cash mixes currencies).
/// </summary>
public partial class ExpensesViewModel : ObservableObject, IRemoteChangesAware
{
    private readonly IExpenseRepository              _expenseRepo;
    private readonly IExpenseCategoryRepository      _categoryRepo;
    private readonly ICurrentRegister                _currentRegister;
    private readonly ICurrencyRepository             _currencyRepo;
    private readonly IExchangeRateRepository         _exchangeRateRepo;
    private readonly IDialogService                  _dialogService;
    private readonly ISessionService                 _session;
    private readonly IPrintService                   _printService;
    private readonly ILocalizationService            _loc;

    private Shift? _activeShift;
    private Guid? _baseCurrencyId;
    private bool _initialized;

    public ExpensesViewModel(
        IExpenseRepository expenseRepo,
        IExpenseCategoryRepository categoryRepo,
        ICurrentRegister currentRegister,
        ICurrencyRepository currencyRepo,
        IExchangeRateRepository exchangeRateRepo,
        IDialogService dialogService,
        ISessionService session,
        IPrintService printService,
        ILocalizationService loc)
    {
        _expenseRepo = expenseRepo;
        _categoryRepo = categoryRepo;
        _currentRegister = currentRegister;
        _currencyRepo = currencyRepo;
        _exchangeRateRepo = exchangeRateRepo;
        _dialogService = dialogService;
        _session = session;
        _printService = printService;
        _loc = loc;
    }

    public ObservableCollection<Expense> Expenses { get; } = [];
    public ObservableCollection<SortOption> SortOptions { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _shiftLabel = string.Empty;
    [ObservableProperty] private decimal _totalCup;
    [ObservableProperty] private bool _hasActiveShift;
    [ObservableProperty] private SortOption? _selectedSort;

    partial void OnSelectedSortChanged(SortOption? value)
    {
        if (_initialized) _ = LoadAsync();
    }

    public async Task InitializeAsync()
    {
        SortOptions.Clear();
        SortChoices.AddBoth(SortOptions, _loc, "createdAt", "Str_Common_SortFieldDate",
            SortKind.Date);
        SortChoices.AddBoth(SortOptions, _loc, "amount", "Str_Common_SortFieldAmount",
            SortKind.Number);
        SortChoices.AddBoth(SortOptions, _loc, "description", "Str_Common_SortFieldDescription",
            SortKind.Text);
        SelectedSort = SortOptions[0];

        _initialized = true;
        await LoadAsync();
    }

    /// <summary>
    /// Silent reload when the server applied changes (declared contract). Busy-guarded.
    /// </summary>
    public bool CanReloadAfterRemoteChanges => _initialized && !IsLoading;

    public Task ReloadAfterRemoteChangesAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var org = _session.OrganizationId;
            DateTime from = LocalDay.Today;

            // Today's expenses, all loaded — no paging.
            IReadOnlyList<Expense> today = await _expenseRepo.GetByDateRangeAsync(
                org,
                from,
                from.AddDays(1),
                categoryId: null,
                sort: SelectedSort?.Value,
                descending: SelectedSort?.Descending == true);

            Expenses.Clear();
            foreach (Expense ex in today) Expenses.Add(ex);

            // CUP-comparable total.
            TotalCup = today.Sum(e => e.Amount * e.AppliedRate);

            // Applied rates stored on each row; the base currency is needed only to
            // record a converted entry.
            Currency? baseCurrency = await _currencyRepo.GetBaseAsync(org);
            _baseCurrencyId = baseCurrency?.Id;

            _activeShift = await _currentRegister.GetOpenShiftAsync(org);
            HasActiveShift = _activeShift is not null;

            ShiftLabel = HasActiveShift ? _loc.Get("Str_Expenses_ShiftOpen") : _loc.Get("Str_Expenses_NoShift");
            AddExpenseCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Deleting a ledger entry requires expenses.manage on top of viewing.</summary>
    public bool HasExpensesManage => _session.Can("expenses.manage");

    public bool HasReportsExport => _session.Can("reports.export");

    /// <summary>Opens the register dialog, converts at the current exchange rate
    /// (or 1) when paid in a foreign currency, then saves + prepends — no full
    /// reload. Disabled when no shift is open (see CanAddExpense).</summary>
    [RelayCommand(CanExecute = nameof(CanAddExpense))]
    private async Task AddExpense()
    {
        if (_activeShift is null || _baseCurrencyId is null) return;

        Guid org = _session.OrganizationId;
        IReadOnlyList<Currency> currencies = await _currencyRepo.GetAllAsync(org);
        IReadOnlyList<POS.Entities.ExpenseCategory> categories = await _categoryRepo.GetAllAsync(org);
        ExpenseDraft? draft = await _dialogService.ShowExpenseDialogAsync(currencies, categories);
        if (draft is null) return;

        // Remember the applied rate for an honest CUP total even after rates move later.
        decimal appliedRate = draft.CurrencyId == _baseCurrencyId
            ? 1m
            : (await _exchangeRateRepo.GetCurrentAsync(org, draft.CurrencyId, _baseCurrencyId.Value))?.Rate ?? 1m;

        var expense = new Expense
        {
            OrganizationId = org,
            ShiftId        = _activeShift.Id,
            CategoryId     = draft.CategoryId,
            Description    = draft.Description,
            Amount         = draft.Amount,
            CurrencyId     = draft.CurrencyId,
            AppliedRate    = appliedRate,
            Date           = DateOnly.FromDateTime(LocalDay.Today),
        };

        await _expenseRepo.SaveAsync(expense);
        Expenses.Insert(0, expense);
        TotalCup += expense.Amount * expense.AppliedRate;
    }

    private bool CanAddExpense() => HasActiveShift && _session.Can("expenses.create");

    /// <summary>Permanently removes an expense — expenses.manage-gated
    /// (a destructive financial ledger operation).</summary>
    [RelayCommand(CanExecute = nameof(HasExpensesManage))]
    private async Task DeleteExpense(Expense expense)
    {
        if (!HasExpensesManage) return;
        bool confirmed = await _dialogService.ConfirmAsync(
            _loc.Get("Str_Expenses_ConfirmDeleteTitle"),
            _loc.Get("Str_Expenses_ConfirmDeleteMessage"),
            _loc.Get("Str_Common_Delete"),
            destructive: true);
        if (!confirmed) return;

        await _expenseRepo.DeleteAsync(expense.Id);
        Expenses.Remove(expense);
        TotalCup -= expense.Amount * expense.AppliedRate;
    }

    /// <summary>Headers and rows for the currently loaded list — the VM stays the
    /// single data source.</summary>
    public (IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows) GetPrintableListing()
    {
        IReadOnlyList<string> headers =
        [
            _loc.Get("Str_Expenses_ColDate"),
            _loc.Get("Str_Expenses_ColDescription"),
            _loc.Get("Str_Expenses_Category"),
            _loc.Get("Str_Expenses_ColAmountCup"),
            _loc.Get("Str_Expenses_ColAmountUsd"),
            _loc.Get("Str_Expenses_RegisteredBy"),
        ];

        List<IReadOnlyList<string>> rows = Expenses.Select(e => (IReadOnlyList<string>)new[]
        {
            e.CreatedAt.ToString("dd/MM HH:mm"),
            e.Description ?? string.Empty,
            e.Category?.Name ?? "—",
            (e.Amount * e.AppliedRate).ToString("N2"),
            _loc.Get("Str_Common_NA"),
            _loc.Get("Str_Expenses_DefaultCashier"),
        }).ToList();

        return (headers, rows);
    }

    [RelayCommand(CanExecute = nameof(HasReportsExport))]
    private void Print()
    {
        if (!HasReportsExport) return;

        var (headers, rows) = GetPrintableListing();
        string when = string.IsNullOrWhiteSpace(ShiftLabel)
            ? LocalDay.Now.ToString("dd/MM/yyyy HH:mm")
            : $"{LocalDay.Now:dd/MM/yyyy HH:mm} · {ShiftLabel}";
        string title = _loc.Get("Str_Expenses_Title");

        _printService.Print(
            ListingPrintDocumentBuilder.Build(title, when, headers, rows),
            title);
    }
}
