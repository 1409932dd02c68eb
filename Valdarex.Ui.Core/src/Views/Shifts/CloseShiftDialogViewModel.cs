/*
 * Drives the shift-close dialog. Initialize drops order-only sale payments, asks ShiftCash for the
 * expected drawer amount per currency, and builds one editable row per currency pre-filled with
 * that amount. Each row derives its difference from the counted amount, which its bill counter can
 * also fill. A snapshot of the amounts taken at the end of Initialize backs the unsaved-changes
 * check. Confirm copies the counted amounts into Result before raising RequestClose, while Print
 * renders the same rows and the withdrawals line without closing the dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.BillCounter;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>One row of the close form: a currency with its pre-filled expected amount, freely editable, and the live difference.</summary>
public partial class CloseAmountRow : ObservableObject
{
    public CloseAmountRow(Guid currencyId, string label, decimal initialAmount, decimal expected,
        IBillDenominationsSource? bills = null)
    {
        CurrencyId = currencyId;
        CurrencyLabel = label;
        InitialAmountFormatted = initialAmount.ToString("N2", CultureInfo.CurrentCulture);
        ExpectedFormatted = expected.ToString("N2", CultureInfo.CurrentCulture);
        Expected = expected;
        // Writing the field directly sets the starting value without raising change notifications,
        // so Difference starts at zero.
        _actualAmount = expected; // opens with the expected amount already filled in
        // The bill counter pushes its total through the generated ActualAmount setter, so
        // Difference and IsShort refresh as well.
        Bills = new AmountBillCounter(v => ActualAmount = v, bills);
    }

    /// <summary>Conteo por billetes del cierre (no persistido), independiente de cada fila.</summary>
    public AmountBillCounter Bills { get; }

    public Guid CurrencyId { get; }
    public string CurrencyLabel { get; }
    public string InitialAmountFormatted { get; }
    public string ExpectedFormatted { get; }
    private decimal Expected { get; }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Difference), nameof(IsShort))]
    private decimal _actualAmount;

    /// <summary>
    /// Positive means more cash was counted than expected; for example, expected 1,000.00 and
    /// counted 950.00 gives -50.00, which makes IsShort true.
    /// </summary>
    public decimal Difference => ActualAmount - Expected;
    public bool IsShort => Difference < 0;
}

/// <summary>Dialog model for ending a shift: pre-fills each currency with the amount expected in the drawer, and carries
/// the resulting per-currency cash counts plus the printable summary.</summary>
public partial class CloseShiftDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    private readonly IBillDenominationsSource? _bills;
    private string _cashierName = string.Empty;
    private string _openedAtText = string.Empty;
    private int _transactionCount;
    // Montos al inicializar, para detectar cambios pendientes.
    private string? _snapshot;

    public CloseShiftDialogViewModel(IPrintService printService, ILocalizationService loc, IBillDenominationsSource? bills = null)
    {
        _printService = printService;
        _loc = loc;
        _bills = bills;
        Rows = new ObservableCollection<CloseAmountRow>();
        Result = Array.Empty<ShiftCashCount>();
        WithdrawalsText = string.Empty;
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<CloseAmountRow> Rows { get; }

    /// <summary>The resulting per-currency cash counts once confirmed.</summary>
    public IReadOnlyList<ShiftCashCount> Result { get; private set; }

    /// <summary>One line with what was taken out during the turn — "Withdrawals: 300.00 USD · 500.00 DOP" — 
    /// carried into the printed voucher. Empty when nothing was withdrawn.</summary>
    public string WithdrawalsText { get; private set; }

    public bool HasWithdrawals => WithdrawalsText.Length > 0;

    /// <summary>True when an amount changed since the dialog was initialized.</summary>
    public bool HasUnsavedChanges => _snapshot is not null && _snapshot != CurrentSnapshot();

    /// <summary>
    /// Pre-fills every currency with the amount expected in the drawer (<see cref="ShiftCash"/>), falling back to
    /// the opening amount of that currency.
    /// </summary>
    public void Initialize(Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Expense> expenses,
        IEnumerable<Currency> currencies, string cashierName, IReadOnlyList<CashWithdrawal>? withdrawals = null)
    {
        // Materialized once so the summary and the row loop enumerate the same list instead of
        // running the source twice.
        var currencyList = currencies.ToList();
        currencies = currencyList;

        WithdrawalsText = CashWithdrawalSummary.Text(withdrawals, currencyList, _loc);
        _cashierName = cashierName;
        _openedAtText = LocalDay.ToLocal(shift.OpenedAt).ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);

        // Las ventas anuladas no cuentan para el cierre, como en ShiftService.CloseAsync.
        var countedPayments = payments.Where(p => p.Sale is null || p.Sale.Fulfilment != SaleFulfilment.Cancelled).ToList();

        // Counts distinct sales, not payments: a sale paid in two currencies adds one.
        _transactionCount = countedPayments.Select(p => p.SaleId).Distinct().Count();

        var inDrawer = ShiftCash.InDrawer(shift, countedPayments, expenses, withdrawals);

        Rows.Clear();
        foreach (var c in currencies.OrderBy(c =>c.Order))
        {
            var initial = shift.CashCounts.FirstOrDefault(cc => cc.CurrencyId == c.Id)?.InitialAmount ?? 0m;
            // A currency with no entry in the drawer map expects exactly its opening amount. A
            // currency with no opening count also falls back to 0.
            var expected = inDrawer.GetValueOrDefault(c.Id, initial);
            Rows.Add(new CloseAmountRow(c.Id, c.Code + " (" + c.Symbol + ")", initial, expected, _bills));
        }

        // Taken after the rows are built, so the pre-filled amounts count as unchanged. Before
        // Initialize runs, HasUnsavedChanges is false.
        _snapshot = CurrentSnapshot();
    }

    /// <summary>
    /// The text depends on each decimal's scale and the current culture, so 100 and 100.00 differ
    /// here even though they compare equal.
    /// </summary>
    private string CurrentSnapshot() =>
        string.Join(';', Rows.Select(r => $"{r.CurrencyId}={r.ActualAmount}"));

    [RelayCommand]
    private void Confirm()
    {
        // Only the counted amounts go into Result; the expected amounts and differences stay in
        // the rows.
        Result = Rows.Select(r => new ShiftCashCount { CurrencyId = r.CurrencyId, ActualAmount = r.ActualAmount }).ToList();
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>Prints the close summary with the current amounts without confirming, leaving the dialog open.</summary>
    [RelayCommand]
    private void Print()
    {
        var rows = Rows.Select(r => new ShiftCloseRow(
            r.CurrencyLabel, r.InitialAmountFormatted, r.ExpectedFormatted,
            r.ActualAmount.ToString("N2", CultureInfo.CurrentCulture),
            r.Difference.ToString("N2", CultureInfo.CurrentCulture),
            r.IsShort)).ToList();

        // The close time is read at the moment of printing, so a reprint shows a later time. The
        // amounts are the current row values, which may not be confirmed yet.
        var content = ShiftClosePrintDocumentBuilder.Build(_cashierName, _openedAtText,
            LocalDay.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
            _transactionCount.ToString(CultureInfo.CurrentCulture), rows, _loc, WithdrawalsText);
        _printService.Print(content, _loc.Get("Str_Shift_CloseTitle"));
    }
}
