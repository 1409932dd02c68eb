/*
 * Builds the read-only details view of one cash-drawer shift and prints it as a ticket. Initialize
 * must run first: it stores the shift, confirmed payments, expenses, currencies and withdrawals,
 * formats the header, and then builds the per-currency rows and the withdrawal list. ShowSales is
 * called separately to fill the day's sales figures. Cancelling a withdrawal goes through a
 * caller-supplied callback, after which both lists are rebuilt from the same stored state. Print
 * reuses the already formatted rows, so the ticket matches what the dialog shows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>Read-only spreadsheet of the shift's confirmed payments per currency, laid out for
/// thermal-printer (ticket) dialogs.</summary>
public partial class ShiftDetailsDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _print;
    private readonly ILocalizationService _loc;

    // --- Header so the thermal print shows the same Cajero · Inicio · * Cierre per shift context the old dialog had.
    [ObservableProperty] private string _cashierName = string.Empty;
    [ObservableProperty] private string _openedAtText = string.Empty;
    [ObservableProperty] private string _closedAtText = string.Empty;
    [ObservableProperty] private string _transactionsText = string.Empty;

    // --- Sales figures for the whole day: shown right under the header, visible only when
    // the report baseline is today (HasSalesFigures). Profit shows only with read-cost access AND a priced sale.
    [ObservableProperty] private string _revenueText = string.Empty;
    [ObservableProperty] private string _salesCountText = string.Empty;
    [ObservableProperty] private string _collectedText = string.Empty;
    [ObservableProperty] private string _profitText = string.Empty;
    [ObservableProperty] private bool _hasProfit;
    /// <summary>
    /// This stays false until ShowSales sets the count text. Because it is computed, ShowSales
    /// raises its change notification by hand.
    /// </summary>
    public bool HasSalesFigures => SalesCountText.Length > 0;

    public ObservableCollection<ShiftDetailAmountRow> Rows { get; } = new();

    public ObservableCollection<ShiftWithdrawalRow> Withdrawals { get; } = new();
    [ObservableProperty] private string _withdrawalsText = string.Empty;
    /// <summary>
    /// BuildWithdrawals raises this change notification itself, because collection changes alone do
    /// not notify this computed property.
    /// </summary>
    public bool HasWithdrawals => Withdrawals.Count > 0;

    [ObservableProperty] private string _errorMessage = string.Empty;

    // Shift + confirmed payments + opening cash the Cash column is derived from.
    private Shift? _shift;
    private List<SalePayment> _confirmed = new();
    private IReadOnlyList<Expense> _expenses = Array.Empty<Expense>();
    private List<Currency> _currencies = new();
    /// <summary>
    /// This is null when the caller gives no cancel callback, which turns off cancelling for every
    /// row.
    /// </summary>
    private Func<Guid, Task>? _cancelWithdrawal;
    private List<CashWithdrawal> _withdrawalRecords = new();

    public ShiftDetailsDialogViewModel(IPrintService printService, ILocalizationService loc)
    {
        _print = printService;
        _loc = loc;
    }

    public event Action<bool>? RequestClose;

    public void Initialize(Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Expense> expenses,
        System.Collections.Generic.IEnumerable<Currency> currencies, string cashierName, string revenueText,
        IReadOnlyList<CashWithdrawal>? withdrawals = null, Func<Guid, Task>? cancelWithdrawal = null)
    {
        _shift = shift;
        _expenses = expenses;
        // The currencies are copied to a list because BuildRows and BuildWithdrawals each
        // enumerate them again on every rebuild.
        _currencies = currencies.ToList();
        _cancelWithdrawal = cancelWithdrawal;
        // A null withdrawals argument becomes an empty list, so later code never checks for null.
        _withdrawalRecords = (withdrawals ?? Array.Empty<CashWithdrawal>()).ToList();
        CashierName = cashierName;
        // The pattern is fixed to day/month/year with a 24-hour clock. The current culture only
        // affects how the digits are rendered.
        OpenedAtText = LocalDay.ToLocal(shift.OpenedAt).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        ClosedAtText = shift.ClosedAt is { } closed
            ? LocalDay.ToLocal(closed).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : _loc.Get("Str_Common_NA");
        RevenueText = revenueText;
        var confirmed = SaleReporting.Confirmed(payments).ToList();
        // Payments are counted by distinct sale. For example, payments for sales A, A and B give
        // 2, even when one sale is split across currencies.
        TransactionsText = confirmed.Select(p => p.SaleId).Distinct().Count().ToString(System.Globalization.CultureInfo.CurrentCulture);
        _confirmed = confirmed;
        BuildRows();
        BuildWithdrawals();
    }

    private void BuildRows()
    {
        // Only valid after Initialize has set the shift.
        var shift = _shift!;
        var inDrawer = ShiftCash.InDrawer(shift, _confirmed, _expenses, _withdrawalRecords);
        Rows.Clear();
        foreach (var currency in _currencies.OrderBy(c => c.Order))
        {
            var count = shift.CashCounts.FirstOrDefault(cc => cc.CurrencyId == currency.Id);
            var initial = count?.InitialAmount ?? 0m;
            // If the drawer total has no entry for a currency, the opening amount is used. For
            // example, with opening cash of 100.00 and no entry, 100.00 is shown as expected.
            var collected = inDrawer.GetValueOrDefault(currency.Id, initial);
            // Counted and difference show a dash while no count exists for the currency, for
            // example while the shift is still open.
            var counted = count?.ActualAmount?.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
            var difference = count?.Difference?.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
            Rows.Add(new ShiftDetailAmountRow(
                $"{currency.Code} ({currency.Symbol})",
                initial.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                collected.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                counted, difference, count?.Difference is < 0m));
        }
    }

    private void BuildWithdrawals()
    {
        var codes = _currencies.ToDictionary(c => c.Id, c => c.Code);
        // Cancelling is enabled only when a callback exists and the shift is open. The flag is
        // worked out once per rebuild and given to every row.
        var canCancel = _cancelWithdrawal is not null && _shift is not null && _shift.Status == ShiftStatus.Open;
        Withdrawals.Clear();
        foreach (var withdrawal in _withdrawalRecords)
            Withdrawals.Add(new ShiftWithdrawalRow(withdrawal.Id, RowText(withdrawal, codes), withdrawal, withdrawal.CancelledAt is not null, canCancel, CancelAsync));
        WithdrawalsText = CashWithdrawalSummary.Text(_withdrawalRecords, _currencies, _loc);
        OnPropertyChanged(nameof(HasWithdrawals));
    }

    private string RowText(CashWithdrawal w, Dictionary<Guid, string> codes)
    {
        var time = LocalDay.ToLocal(w.CreatedAt).ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        var kind = _loc.Get(w.IsDeposit ? "Str_Shift_CashIn" : "Str_Shift_CashOut");
        var amount = w.Amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        // A currency missing from the lookup yields null, which prints as empty text.
        var text = $"{time}  {kind} {amount} {codes.GetValueOrDefault(w.CurrencyId)} - {w.Reason}";
        if (w.CancelledAt.HasValue)
            return text + " " + _loc.Get("Str_Shift_WithdrawalCancelled");
        return text;
    }

    private async Task CancelAsync(ShiftWithdrawalRow row)
    {
        if (_cancelWithdrawal is null)
            return;
        ErrorMessage = string.Empty;
        try
        {
            // The callback does the actual cancellation. Only the id is passed to it.
            await _cancelWithdrawal(row.Id);
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is shown and nothing is marked cancelled. Any other exception
            // type is not caught here and propagates.
            ErrorMessage = ex.Message;
            return;
        }
        // The record is stamped as cancelled before rebuilding, so the row text gains the
        // cancelled label and the drawer totals are recalculated.
        row.Withdrawal.CancelledAt = DateTime.UtcNow;
        BuildRows();
        BuildWithdrawals();
    }

    /// <summary>Fills in the sales figures under the header.</summary>
    public void ShowSales(ShiftSalesFigures figures)
    {
        SalesCountText = figures.SalesCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
        CollectedText = figures.Collected.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
        HasProfit = figures.Profit is not null;
        // Profit text is set only when figures carry a profit. Otherwise the text is cleared, and
        // HasProfit hides it.
        ProfitText = figures.Profit is { } profit ? ProfitPresentation.Cell(profit) : string.Empty;
        OnPropertyChanged(nameof(HasSalesFigures));
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(true);

    [RelayCommand]
    private void Print()
    {
        // The rows are built from the formatted strings already shown, so the ticket carries the
        // same figures and the same short flags as the dialog.
        var rows = Rows.Select(r => new ShiftCloseRow(r.CurrencyLabel, r.InitialAmountFormatted, r.CashCollectedFormatted, r.CountedFormatted, r.DifferenceFormatted, r.IsShort)).ToList();
        _print.Print(ShiftClosePrintDocumentBuilder.Build(CashierName, OpenedAtText, ClosedAtText, TransactionsText, rows, _loc, WithdrawalsText),
            _loc.Get("Str_Shift_DetailsTitle"));
    }
}
