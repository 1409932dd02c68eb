using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Reports — single view with 3 sections:
/// 1. Sales list: date or shift filter + currency totals.
/// 2. P&amp;L summary (sold).
/// 3. Shift history: all shifts with open/close time, user, cash difference, P&amp;L.
///
/// Choosing a specific shift in the dropdown scopes the report to that
/// shift instead of the date range.
/// </summary>
public partial class ReportsViewModel : ObservableObject, IDisposable
{
    private readonly ISaleRepository _saleRepo;
    private readonly IShiftRepository _shiftRepo;
    private readonly IUserRepository _userRepo;
    private readonly IExpenseRepository _expenseRepo;
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ISaleService _saleService;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly IPrintService _printService;
    private readonly ICurrentRegister _currentRegister;
    private readonly INavigationService _navigation;
    private readonly IPendingPaymentsMonitor _pendingPayments;
    private readonly Localization.ILocalizationService _loc;
    private readonly Inventory.Abstractions.ILotMovementRepository _movementRepo;
    private readonly ICashRegisterRepository? _registerRepo;
    private readonly Services.ViewingLocation? _locations;
    private readonly ReportsFilterMemory? _memory;
    private SaleLocations _saleLocations = SaleLocations.Build(
        Guid.Empty,
        Array.Empty<Shift>(),
        Array.Empty<CashRegister>());

    public ReportsViewModel(
        ISaleRepository saleRepo,
        IShiftRepository shiftRepo,
        IUserRepository userRepo,
        IExpenseRepository expenseRepo,
        ICurrencyRepository currencyRepo,
        ISaleService saleService,
        IDialogService dialogService,
        ISessionService session,
        IPrintService printService,
        ICurrentRegister currentRegister,
        INavigationService navigation,
        IPendingPaymentsMonitor pendingPayments,
        Localization.ILocalizationService loc,
        Inventory.Abstractions.ILotMovementRepository movementRepo,
        ICashRegisterRepository? registerRepo = null,
        Services.ViewingLocation? locations = null,
        ReportsFilterMemory? memory = null)
    {
        _saleRepo = saleRepo;
        _shiftRepo = shiftRepo;
        _userRepo = userRepo;
        _expenseRepo = expenseRepo;
        _currencyRepo = currencyRepo;
        _saleService = saleService;
        _dialogService = dialogService;
        _session = session;
        _printService = printService;
        _currentRegister = currentRegister;
        _navigation = navigation;
        _pendingPayments = pendingPayments;
        _loc = loc;
        _movementRepo = movementRepo;
        _registerRepo = registerRepo;
        _locations = locations;
        _memory = memory;
    }

    public Services.ViewingLocation? Locations => ScopedToOwnSales ? null : _locations;
    private Guid? Place => ScopedToOwnSales ? null : _locations?.LocationId;

    private async Task LoadSaleLocationsAsync()
    {
        if (Place is null || _registerRepo is null)
            return;

        var orgId = _session.OrganizationId;
        var shifts = await _shiftRepo.GetAllAsync(orgId);
        var registers = await _registerRepo.GetAllAsync(orgId, includeInactive: true);
        _saleLocations = SaleLocations.Build(orgId, shifts, registers);
    }

    private async Task OnPlaceChangedAsync()
    {
        await LoadShiftsAsync();
        await LoadShiftHistoryAsync();
        await LoadShiftOptionsAsync();
        await GenerateCoreAsync();
    }

    /// <summary>
    /// 🔒 P&L is admin-only. Managers and cashiers
    /// never load the P&L section nor the truck-vs-sales profit — this
    /// is a data MASK, not a secured view : a hidden
    /// control is not a protection, so the figure is never built.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitCostText), nameof(ProfitAmountText), nameof(ProfitMarginText), nameof(ProfitLeftOutText), nameof(ShowProfitSummary))]
    private SaleProfitResult? _periodProfit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfitSalesText), nameof(ProfitSalesCaption))]
    private int _periodProfitSales;

    public bool CanSeeProfit =>
        !ScopedToOwnSales
        && ProfitPresentation.CanSee(_session);

    public bool ShowProfitSummary => CanSeeProfit && ShowContent && PeriodProfit is not null;

    public string ProfitSalesText => PeriodProfitSales.ToString(CultureInfo.CurrentCulture);
    public string ProfitSalesCaption => $"{_loc.Get("Str_Reports_Sales")}: {ProfitSalesText}";

    // Three cards replace one (owner 2026-05-27: a third card hid the
    // profit amount and its sales count in three-way truncation).
    public string ProfitCostText => PeriodProfit is { } p ? p.Cost.ToString("N2", CultureInfo.CurrentCulture) : string.Empty;
    public string ProfitAmountText => PeriodProfit is { } p ? ProfitPresentation.Amount(p) : string.Empty;
    public string ProfitMarginText => PeriodProfit is { } p ? ProfitPresentation.Margin(p) : string.Empty;

    public string ProfitLeftOutText => PeriodProfit is { } p
        ? p.LinesLeftOut.ToString(CultureInfo.CurrentCulture)
        : string.Empty;

    public string SaleProfitText(Sale sale) =>
        CanSeeProfit && _saleProfit.TryGetValue(sale.Id, out var p)
            ? ProfitPresentation.Cell(p)
            : string.Empty;

    /// <summary>
    /// The period's truck-vs-sales figure and each sale's profit.
    /// Reads the movements of the period's delivered
    /// sales under the one P&amp;L scope ; returns/refunds
    /// carry the base document's captured cost and never count as left
    /// over.
    /// <para>
    /// The figure lands in <see cref="PeriodProfit" /> /
    /// <see cref="PeriodProfitSales" /> and the per-sale map only once
    /// the movements are read — a failed read leaves them to the
    /// previous generation, never zeros that would be a truth.
    /// </para>
    /// </summary>
    private async Task LoadProfitAsync(
        Guid orgId,
        IReadOnlyList<Sale> tableSales,
        Guid? shiftId,
        DateTime fromUtc,
        DateTime toUtc)
    {
        if (!CanSeeProfit)
        {
            // Scope may have changed under this view while it sat open :
            // nothing to show, nothing to read.
            PeriodProfit = null;
            _saleProfit = new Dictionary<Guid, SaleProfitResult>();
            return;
        }

        var period = shiftId is { } sid
            ? await _saleRepo.GetDeliveredInShiftsAsync(orgId, new[] { sid })
            : await _saleRepo.GetDeliveredInRangeAsync(orgId, fromUtc, toUtc);

        // Same scope as the figures above : a shop filters them by
        // its location (audit finding 14).
        period = _saleLocations.Filter(period, Place);

        // The table's (filtered) sales, minus those inside the period
        // — so figures and rows always follow the same scope — plus the
        // period's deliveries, whose movements alone feed the profit.
        var inPeriod = period.Select(p => p.Id).ToHashSet();
        var all = period.Concat(tableSales.Where(s => !inPeriod.Contains(s.Id))).ToList();

        var movements = await _movementRepo.GetSaleMovementsAsync(
            orgId,
            [.. SaleReporting.Delivered(all).Select(s => s.Id)]);

        _saleProfit = SaleProfit.PerSale(all, movements);
        PeriodProfitSales = SaleReporting.Delivered(period).Count();
        PeriodProfit = SaleProfit.Compute(period, movements);
    }

    /// <summary>
    /// Circuit a complete management chain reads ACROSS THE SHOP : the
    /// admin and the manager (the real role name — the SUPERVISOR
    /// snippet matched nothing real; reviewer 2026-08-02). Every other
    /// circuit — and every OWNER — sees only their OWN sales, through the
    /// shift cut dialog and the history badge : the one causality gate
    /// both surfaces share (daemon 2026-05-27 — the manager must never
    /// land on the dialog's "clock in first" block, with rights the
    /// Reports section itself reserves to reading everything).
    /// </summary>
    public bool ScopedToOwnSales => SalesScope.SeesOwnSalesOnly(_session);

    /// <summary>
    /// 🔒 Shop-wide grand totals (currency breakdown, expenses) — admin
    /// and manager only ; circuited users see their OWN cut alone.
    ///
    /// The division of labour between the shelves
    /// is the design intent (founder 2026-08-03), not a residual risk.
    /// </summary>
    public bool ShowShopTotals => !ScopedToOwnSales;

    public string PageTitle => _loc.Get(ScopedToOwnSales ? "Str_Sales_MyShiftTitle" : "Str_Reports_Title");

    public bool ShowFilters => !ScopedToOwnSales;
    public bool ShowShiftHistory => !ScopedToOwnSales;

    /// <summary>
    /// 🔒 "You have no open shift" panel (HasOpenShift false) — the Back
    /// office, which OPENS the shift from here instead of needing it
    /// open to look.
    /// <para>
    /// Now presented over <see cref="ShowContent" /> rather than
    /// replacing the section (the founder's ask: "that text will only
    /// be needed on the left screen, below it all," as a notice BEHIND
    /// the grey view). An admin with no shift opened at the till did
    /// get the figures — causality: they had just cut that shift,
    /// whoever had opened it (BUG_REPORT 2026-08-27).</para>
    /// </summary>
    public bool ShowNoShift => ScopedToOwnSales && IsShiftLoaded && !HasOpenShift;

    /// <summary>The P&amp;L and shift-history cards — hidden only for
    /// the circuits that must clock in first, whose Back office the
    /// registers say nothing about (regression 2026-08-27).</summary>
    public bool ShowContent => !ScopedToOwnSales || HasOpenShift;

    public bool CanOpenShift => _session.Can("shifts.open");

    [RelayCommand(CanExecute = nameof(CanOpenShift))]
    private void OpenShift() => _navigation.NavigateTo<Dashboard.DashboardViewModel>();

    public string KpiCountCaption => ScopedToOwnSales ? string.Empty : _loc.Get("Str_Reports_SalesCount");
    public string KpiSoldCaption => ScopedToOwnSales ? string.Empty : _loc.Get("Str_Reports_TotalAccum");
    public string KpiCollectedCaption => ScopedToOwnSales ? string.Empty : _loc.Get("Str_Reports_CollectedCaption");
    public string KpiFourthLabel => _loc.Get(ScopedToOwnSales ? "Str_Sales_KpiToConfirm" : "Str_Reports_AverageTicket");

    public string KpiFourthCaption => ScopedToOwnSales
        ? (ToConfirmCount == 0
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Sales_ToConfirmCount"), ToConfirmCount))
        : _loc.Get("Str_Reports_PerSale");

    public decimal KpiFourthValue => ScopedToOwnSales ? ToConfirmAmount : AverageTicket;
    public string ShiftHistoryTitle => _loc.Get("Str_Reports_ShiftHistory");
    public ObservableCollection<Sale> Sales { get; } = [];
    public ObservableCollection<ShiftHistoryRow> ShiftHistory { get; } = [];
    public ObservableCollection<CurrencyTotalRow> CurrencyTotals { get; } = [];
    public ObservableCollection<ExpenseCategoryRow> ExpensesByCategory { get; } = [];
    public ObservableCollection<ShiftFilterOption> ShiftOptions { get; } = [];

    // --- Filtres ---
    [ObservableProperty]
    private DateTime _dateFrom = LocalDay.Today;

    [ObservableProperty]
    private DateTime _dateTo = LocalDay.Today;

    [ObservableProperty]
    private bool _isLoading;

    // --- Section 1: Liste des ventes ---
    [ObservableProperty]
    private decimal _totalSold;

    [ObservableProperty]
    private decimal _totalCollected;

    [ObservableProperty]
    private int _saleCount;

    [ObservableProperty]
    private decimal _averageTicket;

    // --- Section 2: P&L ---
    [ObservableProperty]
    private decimal _totalExpenses;

    // --- Section 3: Shift History ---
    [ObservableProperty]
    private ShiftFilterOption? _selectedShiftOption;

    [ObservableProperty]
    private bool _onlyPendingPayments;

    [ObservableProperty]
    private int _pendingPaymentCount;

    private List<Sale> _allSales = [];

    /// <summary>
    /// Per-sale profit of the CURRENT table, KEYED BY SALE ID (the
    /// convention everywhere else on this table — `SalePayment.SaleId`
    /// refetches as a NEW INSTANCE so an identity-keyed table misses
    /// every row). Replaced with the period read ; read by the rows and
    /// the detail dialog.
    /// </summary>
    private IReadOnlyDictionary<Guid, SaleProfitResult> _saleProfit =
        new Dictionary<Guid, SaleProfitResult>();

    private List<Shift> _shifts = [];

    private async Task LoadShiftsAsync()
    {
        var allShifts = await _shiftRepo.GetAllAsync(_session.OrganizationId);
        await LoadSaleLocationsAsync();
        _shifts = ScopedToOwnSales ? [.. allShifts.Where(s => s.UserId == _session.UserId)] : [.. _saleLocations.Filter(allShifts, Place)];
    }

    private async Task LoadShiftOptionsAsync()
    {
        ShiftOptions.Clear();
        ShiftOptions.Add(new ShiftFilterOption(null, _loc.Get("Str_Reports_AllShifts")));

        foreach (var s in _shifts.OrderByDescending(s => s.OpenedAt))
        {
            // User name lives in User.Name, fetched on-demand.
            var user = await _userRepo.GetByIdAsync(s.UserId);
            var userName = user?.Name ?? _loc.Get("Str_Common_NA");
            ShiftOptions.Add(new ShiftFilterOption(s.Id,
                $"{userName} — {LocalDay.ToLocal(s.OpenedAt):dd/MM/yy HH:mm}"));
        }

        // runtime-faithful restore: pick the remembered shift, falling
        // back to "Global" if today's dates no longer hold it.
        SelectedShiftOption = ShiftOptions.FirstOrDefault(o => o.ShiftId == _restoredShiftId)
            ?? ShiftOptions[0];
        _restoredShiftId = null;
    }

    // ----------------------------------------------------------------
    // Filter memory (same convention as every
    // shipped section, memorised per user). Expenses stay DAY-ONLY by
    // design — only this report follows
    // the shared rule.
    // ----------------------------------------------------------------
    private bool _remembering;
    private Guid? _restoredShiftId;

    private void Restore()
    {
        var snap = _memory?.Recall(_session.UserId);
        if (snap is not null)
        {
            DateFrom = snap.DateFrom;
            DateTo = snap.DateTo;
            OnlyPendingPayments |= snap.OnlyPending; // pending mode always wins
            _restoredShiftId = snap.ShiftId;
        }

        _remembering = true; // core: restoring must not ping-pong save
    }

    private void Remember()
    {
        if (!_remembering || _memory is null || _session.UserId == Guid.Empty)
        {
            return;
        }

        _memory.Remember(new ReportsFilterMemory.Snapshot(
            _session.UserId, DateFrom, DateTo, SelectedShiftOption?.ShiftId, OnlyPendingPayments));
    }

    partial void OnDateFromChanged(DateTime value) => Remember();
    partial void OnDateToChanged(DateTime value) => Remember();
    partial void OnAverageTicketChanged(decimal value) => OnPropertyChanged(nameof(KpiFourthValue));
    partial void OnSelectedShiftOptionChanged(ShiftFilterOption? value) => Remember();

    partial void OnOnlyPendingPaymentsChanged(bool value)
    {
        ApplyPendingFilter();
        Remember();
    }

    public async Task InitializeAsync()
    {
        Restore();

        if (ScopedToOwnSales)
        {
            // Circuits: their own cut, bound to no place — nothing to
            // subscribe or place-filter (one model).
            await Generate();
            return;
        }

        if (_locations is not null)
        {
            await _locations.LoadAsync();
            _placeHandler = OnPlaceChanged;
            _locations.Subscribe(_placeHandler);
        }

        await LoadShiftsAsync();
        await LoadShiftHistoryAsync();
        await LoadShiftOptionsAsync();
        await Generate();
    }

    private Action? _placeHandler;
    private bool _closed;
    private void OnPlaceChanged()
    {
        if (!_closed)
        {
            _loads.RunLatest(OnPlaceChangedAsync);
        }
    }

    public void Dispose()
    {
        _closed = true;
        if (_placeHandler is not null)
        {
            _locations?.Unsubscribe(_placeHandler);
        }

        _placeHandler = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 🔒 In-flight generation guard: every trigger
    /// (opening, date/shift filter, pending toggle, returns/invoices) now
    /// queues through here — a finished call never reacts, so spamming the
    /// buttons can no longer race two result sets into the tables.
    /// </summary>
    private readonly SerialReload _loads = new();

    /// <summary>🔒 Documento header refresh.</summary>
    [RelayCommand]
    private Task Generate() => _loads.RunAsync(GenerateCoreAsync);

    private async Task GenerateCoreAsync()
    {
        IsLoading = true;
        try
        {
            if (ScopedToOwnSales)
            {
                await LoadMyShiftAsync();
                return;
            }

            var orgId = _session.OrganizationId;

            if (ScopedToOwnSales)
            {
                await LoadShiftsAsync();
            }
            else
            {
                await LoadSaleLocationsAsync();
            }

            DateTime fromUtc = default;
            DateTime toUtc = default;
            IReadOnlyList<Sale> sales;
            IReadOnlyList<SalePayment> payments;
            IReadOnlyList<Expense> expenses;

            // A chosen shift replaces the date filter.
            if (SelectedShiftOption?.ShiftId is { } shiftId)
            {
                sales = await _saleRepo.GetByShiftAsync(shiftId);
                payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, shiftId);
                expenses = ScopedToOwnSales
                    ? []
                    : await _expenseRepo.GetByShiftAsync(shiftId);
            }
            else
            {
                var from = DateFrom;
                var to = DateTo.AddDays(1).AddTicks(-1);

                // date range is read as DATES: local day start..end, UTC.
                // The right edge stays inclusive (the DateTime.Now era
                // convention) ; see LocalDay.
                (fromUtc, toUtc) = LocalDay.RangeUtc(DateFrom, DateTo);
                sales = await _saleRepo.GetByDateRangeAsync(orgId, fromUtc, toUtc);
                payments = await _saleRepo.GetPaymentsByDateRangeAsync(orgId, fromUtc, toUtc);

                expenses = ScopedToOwnSales ? [] : await _expenseRepo.GetByDateRangeAsync(orgId, from, to);
            }

            // A chosen place narrows sales, payments and expenses alike.
            if (Place is not null)
            {
                sales = _saleLocations.Filter(sales, Place);
                payments = _saleLocations.Filter(payments, Place);
                expenses = _saleLocations.Filter(expenses, Place);
            }

            _allSales = [.. ScopedToOwnSales
                ? sales.Where(s => s.CreatedByUserId == _session.UserId)
                : sales];

            // The truck-vs-sales figure of the period.
            await LoadProfitAsync(orgId, _allSales, SelectedShiftOption?.ShiftId, fromUtc, toUtc);
            ApplyPendingFilter();

            // 🔒 Récapitulatif only: delivered sales (a cancelled sale's
            // amounts never contribute).
            var delivered = SaleReporting.Delivered(_allSales).ToList();

            SaleCount = delivered.Count;
            TotalSold = delivered.Sum(s => s.Total);
            AverageTicket = SaleCount > 0 ? delivered.Average(s => s.Total) : 0m;
            PendingPaymentCount = _allSales.Count(s => s.PaymentState == PaymentState.Pending);

            // Kept payments only — a payment re-attributed to another shift
            // is reported once, under the shift where it stands.
            // 🔒 Confirmed money only: pending upload proofs aren't in hand
            // yet and must not inflate Collected ("Confirmados")
            // — and not in the RESTE's base either.
            var shownPayments = SaleReporting.Confirmed(payments)
                .Where(p => !ScopedToOwnSales || p.Sale?.CreatedByUserId == _session.UserId)
                .ToList();
            // In USD, so the Cash P&L reconciles in one currency.
            TotalCollected = shownPayments.Sum(SaleReporting.KeptInBase);

            var currencies = await _currencyRepo.GetAllAsync(orgId, includeInactive: true);
            var currencyCodeById = currencies.ToDictionary(c => c.Id, c => c.Code);

            CurrencyTotals.Clear();
            foreach (var g in shownPayments.GroupBy(p => p.CurrencyId))
            {
                CurrencyTotals.Add(new CurrencyTotalRow(
                    currencyCodeById.GetValueOrDefault(g.Key, "?"),
                    g.Sum(SaleReporting.Kept)));
            }

            TotalExpenses = expenses.Sum(e => e.Amount * e.AppliedRate);

            ExpensesByCategory.Clear();
            foreach (var g in expenses.GroupBy(e => e.Category?.Name ?? _loc.Get("Str_Common_NA")))
            {
                ExpensesByCategory.Add(new ExpenseCategoryRow(
                    g.Key,
                    g.Sum(e => e.Amount * e.AppliedRate)));
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ----------------------------------------------------------------
    // Own-shift view
    // ----------------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoShift))]
    private bool _isShiftLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoShift), nameof(ShowContent))]
    private bool _hasOpenShift;

    [ObservableProperty]
    private string _shiftSubtitle = string.Empty;

    [ObservableProperty]
    private decimal _toConfirmAmount;

    [ObservableProperty]
    private int _toConfirmCount;

    partial void OnToConfirmAmountChanged(decimal value) => NotifyKpis();
    partial void OnToConfirmCountChanged(int value) => NotifyKpis();

    private async Task LoadMyShiftAsync()
    {
        var orgId = _session.OrganizationId;
        var shift = await _currentRegister.GetOpenShiftAsync(orgId);

        Sales.Clear();
        CurrencyTotals.Clear();
        _allSales = [];

        if (shift is null)
        {
            HasOpenShift = false;
            IsShiftLoaded = true;
            ShiftSubtitle = string.Empty;
            SaleCount = 0;
            TotalSold = 0;
            TotalCollected = 0;
            ToConfirmAmount = 0;
            ToConfirmCount = 0;

            NotifyKpis();
            return;
        }

        var register = await _currentRegister.GetAsync(orgId);
        var sales = await _saleRepo.GetTouchingShiftAsync(orgId, shift.Id);
        var payments = await _saleRepo.GetPaymentsByShiftAsync(orgId, shift.Id);

        var currencies = await _currencyRepo.GetAllAsync(orgId, includeInactive: true);
        var codesById = currencies.ToDictionary(c => c.Id, c => c.Code);
        var figures = MyShiftSales.Compute(
            shift.Id,
            _session.UserId,
            sales,
            payments,
            id => codesById.GetValueOrDefault(id, "?"));

        _allSales = [.. figures.Sales];
        ApplyPendingFilter();

        SaleCount = figures.SaleCount;
        TotalSold = figures.Sold;
        TotalCollected = figures.Collected;
        ToConfirmAmount = figures.ToConfirmAmount;
        ToConfirmCount = figures.ToConfirmCount;

        foreach (var row in figures.CurrencyTotals)
        {
            CurrencyTotals.Add(row);
        }

        ShiftSubtitle = string.Format(
            CultureInfo.CurrentCulture,
            _loc.Get("Str_Sales_ShiftSubtitle"),
            register?.Name ?? _loc.Get("Str_Common_NA"),
            LocalDay.ToLocal(shift.OpenedAt).ToString("HH:mm", CultureInfo.CurrentCulture));

        HasOpenShift = true;
        IsShiftLoaded = true;
        NotifyKpis();
    }

    // NotifyPropertyChangedFor keeps ShowNoShift / ShowContent in step.
    private void NotifyKpis()
    {
        OnPropertyChanged(nameof(KpiFourthValue));
        OnPropertyChanged(nameof(KpiFourthCaption));
    }

    [RelayCommand]
    private void TogglePendingFilter() => OnlyPendingPayments = !OnlyPendingPayments;

    private void ApplyPendingFilter()
    {
        var source = OnlyPendingPayments && !ScopedToOwnSales
            ? _allSales.Where(s => s.PaymentState == PaymentState.Pending)
            : _allSales;

        Sales.Clear();
        foreach (var s in source)
        {
            Sales.Add(s);
        }
    }

    /// <summary>🔒 Documento only.</summary>
    public bool CanPrint => !ScopedToOwnSales && _session.Can("reports.export");

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print()
    {
        if (!CanPrint)
        {
            return;
        }

        _printService.Print(
            ReportPrintDocumentBuilder.Build(
                PageTitle,
                DateFrom.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                DateTo.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
                SelectedShiftOption?.Label ?? _loc.Get("Str_Reports_AllShifts"),
                SaleCount,
                TotalSold,
                TotalCollected,
                AverageTicket,
                ShowShopTotals,
                TotalExpenses,
                CurrencyTotals,
                ExpensesByCategory,
                ShiftHistory,
                _loc,
                _locations?.Label ?? string.Empty),
            PageTitle);
    }

    /// <summary>
    /// 🔒 The shift-history's per-shift figures, answering to the ONE
    /// P&amp;L scope (reviewer 2026-08-02 — the history message
    /// survived the scope fix unsolved). Cost of the shift = what its
    /// delivered sales cost : line sold less what that sale brought back
    /// since, using each sale's captured cost (exactly the shift-cut's
    /// <see cref="ProfitPresentation.Cell"/>, so a row reconciles with
    /// its dialog).
    /// </summary>
    private async Task LoadShiftHistoryAsync()
    {
        ShiftHistory.Clear();

        var orgId = _session.OrganizationId;

        // 🔒 UNE passe pour tous les shifts : ventes, paiements et
        // mouvements sont lus une seule fois pour tous les shifts au lieu
        // de ~4×N requêtes (pour 30 shifts = ~120 requêtes).
        var shiftIds = _shifts.Select(s => s.Id).ToList();

        var salesMap = new Dictionary<Guid, ShiftSalesFigures>();
        if (shiftIds.Count > 0)
        {
            var sales = await _saleRepo.GetDeliveredInShiftsAsync(orgId, shiftIds);
            var payments = await _saleRepo.GetPaymentsByShiftsAsync(orgId, shiftIds);

            IReadOnlyList<Valdarex.Inventory.Entities.LotMovement>? movements = null;
            if (CanSeeProfit)
            {
                movements = await _movementRepo.GetSaleMovementsAsync(orgId, [.. sales.Select(x => x.Id)]);
            }

            foreach (var kv in ShiftSales.Compute(shiftIds, sales, payments, movements))
            {
                salesMap[kv.Key] = kv.Value;
            }
        }

        foreach (var s in _shifts)
        {
            var figures = salesMap.GetValueOrDefault(s.Id);

            var user = await _userRepo.GetByIdAsync(s.UserId);

            // The cash cut. Difference is negative when the
            // count was thin and positive when it ran long.
            var cashDifference = s.CashCounts.Sum(c => c.Difference ?? 0m);

            ShiftHistory.Add(new ShiftHistoryRow(
                user?.Name ?? _loc.Get("Str_Common_NA"),
                s.OpenedAt,
                s.ClosedAt,
                _loc.Get(s.Status == ShiftStatus.Open ? "Str_Dashboard_Shift" : "Str_Reports_ShiftClosed"),
                cashDifference,
                cashDifference != 0,
                figures?.SalesCount ?? 0,
                figures?.Collected ?? 0,
                figures?.Profit is { } p ? ProfitPresentation.Cell(p) : string.Empty));
        }
    }

    // ----------------------------------------------------------------
    // Row actions (ventas rows on the reports screen)
    // The PDF printing (reprint) lives in the ventas view only; here
    // we reuse the sale detail dialog for confirm and cancel.
    // ----------------------------------------------------------------
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ViewSale(Sale sale)
        => await _dialogService.ShowSaleDetailAsync(sale.Id, Generate);

    // 🔒 Row actions re-validate the CURRENT permission ladder before
    // proceeding — the shop-wide bible roles grants
    // both confirm and cancel, but a user demoted on another device must be
    // refused here, not trusted from the register that was valid
    // at load.
    private bool CanConfirmPayment(Valdarex.POS.Entities.Sale? sale) =>
        sale is not null
        && sale.Fulfilment != Valdarex.POS.Enums.SaleFulfilment.Cancelled
        && _session.Can("payments.confirm")
        && sale.Payments.Any(p => p.IsPendingConfirmation);

    [RelayCommand(CanExecute = nameof(CanConfirmPayment))]
    private async Task ConfirmPayment(Valdarex.POS.Entities.Sale sale)
    {
        if (!CanConfirmPayment(sale)) return;

        // 2026-08-29 live bug → owner: "I clicked on a box and came back
        // to the beginning without opening ANYTHING". A SALE HAS any
        // number of payment methods (the detail
        // dialog lists them all) ; this used to confirm
        // the FIRST pending one, so past one pending method it fired
        // silently while the shop believed it had acted on the clicked
        // line. Ambiguity is never auto-resolved : opening the document
        // — which lists every method — is the way.
        var pending = sale.Payments.Where(p => p.IsPendingConfirmation).ToList();
        if (pending.Count != 1)
        {
            await ViewSale(sale);
            return;
        }

        var confirmed = await PaymentConfirmation.RunAsync(
            _session, _loc, (t, m, c) => _dialogService.ConfirmAsync(t, m, c),
            _saleService, _pendingPayments, sale.Id, pending[0].Id);
        if (confirmed)
            await Generate();
    }

    private bool CanCancelSale(Sale? sale) =>
        sale is not null
        && _session.Can("sales.cancel")
        && (_session.Can("sales.view_all") || sale.CreatedByUserId == _session.UserId);

    [RelayCommand(CanExecute = nameof(CanCancelSale))]
    private async Task CancelSale(Sale sale)
    {
        if (!CanCancelSale(sale)) return;

        // Defensive: the button is hidden for a cancelled sale, but the
        // command can still be invoked directly (keyboard, test). A sale
        // already cancelled must never be cancelled a second time.
        if (sale.Fulfilment == SaleFulfilment.Cancelled) return;

        var result = await _dialogService.ShowSimpleNameDialogAsync(
            _loc.Get("Str_Reports_CancelSaleTitle"),
            _loc.Get("Str_Reports_CancelReason"));

        if (result is null || string.IsNullOrWhiteSpace(result.Name))
            return;

        await _saleService.CancelAsync(sale.Id, _session.UserId, result.Name);
        await Generate();
    }
}
