using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Shifts;

/// <summary>
/// Backs <c>ShiftDetailsDialogView</c>: the historical snapshot opened from
/// Shift History, with a Print action that renders it through the same close-shift
/// document builder the live close dialog prints.
/// </summary>
public partial class ShiftDetailsDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;

    [ObservableProperty] private string _cashierName;
    [ObservableProperty] private string _openedAtText;
    [ObservableProperty] private string _closedAtText;
    [ObservableProperty] private string _transactionsText;
    [ObservableProperty] private string _revenueText;
    [ObservableProperty] private string _salesCountText;
    [ObservableProperty] private string _collectedText;
    [ObservableProperty] private string _profitText;
    [ObservableProperty] private bool _hasProfit;

    public ShiftDetailsDialogViewModel(IPrintService printService, ILocalizationService loc)
    {
        _printService = printService;
        _loc = loc;
        _cashierName = string.Empty;
        _openedAtText = string.Empty;
        _closedAtText = string.Empty;
        _transactionsText = string.Empty;
        _revenueText = string.Empty;
        _salesCountText = string.Empty;
        _collectedText = string.Empty;
        _profitText = string.Empty;
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<ShiftDetailAmountRow> Rows { get; } = new();

    /// <summary>True once a sales summary has been shown.</summary>
    public bool HasSalesFigures => SalesCountText.Length > 0;

    /// <summary>
    /// <paramref name="cashierName"/> is supplied pre-resolved by the caller.
    /// <paramref name="revenueText"/> is supplied pre-formatted by the caller:
    /// revenue isn't stored on the shift, so the caller computes it and owns
    /// the formatting choice.
    /// </summary>
    public void Initialize(Shift shift, IReadOnlyList<SalePayment> payments,
        IReadOnlyList<Expense> expenses, IEnumerable<Currency> currencies,
        string cashierName, string revenueText)
    {
        CashierName = cashierName;
        OpenedAtText = shift.OpenedAt.ToLocal().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        ClosedAtText = shift.ClosedAt?.ToLocal().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture)
                       ?? _loc.Get("Str_Common_NA");
        RevenueText = revenueText;

        var confirmed = SaleReporting.Confirmed(payments).ToList();
        TransactionsText = confirmed.Select(p => p.SaleId).Distinct().Count()
            .ToString(CultureInfo.CurrentCulture);
        var inDrawer = ShiftCash.InDrawer(shift, confirmed, expenses);

        Rows.Clear();
        foreach (var currency in currencies.OrderBy(c => c.Order))
        {
            var cc = shift.CashCounts.FirstOrDefault(cc => cc.CurrencyId == currency.Id);
            var initial = cc?.InitialAmount ?? 0m;
            var counted = cc?.ActualAmount?.ToString("N2", CultureInfo.CurrentCulture) ?? "—";
            var diff = cc?.Difference?.ToString("N2", CultureInfo.CurrentCulture) ?? "—";
            Rows.Add(new ShiftDetailAmountRow(
                $"{currency.Code} ({currency.Symbol})",
                initial.ToString("N2", CultureInfo.CurrentCulture),
                inDrawer.GetValueOrDefault(currency.Id, initial).ToString("N2", CultureInfo.CurrentCulture),
                counted, diff,
                IsShort: cc is { Difference: < 0m }));
        }
    }

    /// <summary>
    /// Installs the shift's sales figures; until this runs every figure stays
    /// at its placeholder.
    /// </summary>
    public void ShowSales(ShiftSalesFigures figures)
    {
        SalesCountText = figures.SalesCount.ToString(CultureInfo.CurrentCulture);
        CollectedText = figures.Collected.ToString("N2", CultureInfo.CurrentCulture);
        HasProfit = figures.Profit is not null;
        ProfitText = figures.Profit is { } profit ? ProfitPresentation.Cell(profit) : string.Empty;
        // Dependent display state recomputed after its inputs are installed.
        OnPropertyChanged(nameof(HasSalesFigures));
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(true);

    [RelayCommand]
    private void Print()
    {
        // ShiftClosePrintDocumentBuilder.Build is shared with the live close-shift flow;
        // History passes in the captured cash rows.
        var rows = Rows.Select(r => new ShiftCloseRow(
            r.CurrencyLabel, r.InitialAmountFormatted, r.CashCollectedFormatted,
            r.CountedFormatted, r.DifferenceFormatted, r.IsShort)).ToList();
        _printService.Print(
            ShiftClosePrintDocumentBuilder.Build(CashierName, OpenedAtText, ClosedAtText, TransactionsText, rows, _loc),
            _loc.Get("Str_Shift_DetailsTitle"));
    }
}
