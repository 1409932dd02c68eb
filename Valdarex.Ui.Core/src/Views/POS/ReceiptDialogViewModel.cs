/*
 * Backs a sale receipt dialog: the host calls Initialize to fill the header, line items and
 * payments, and may also call ShowProfit, set CanCancel and supply the two handler delegates.
 * Print passes the current state and the localization service to a receipt document builder, then
 * sends the result to the print service. ConfirmPayment and CancelSale only forward to the host's
 * delegates and do nothing when none is set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.POS;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;

namespace Valdarex.Ui.Core.Views.POS;

public partial class ReceiptDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;

    [ObservableProperty] private string _businessName = string.Empty;
    [ObservableProperty] private string _saleNumber = string.Empty;
    [ObservableProperty] private string _dateText = string.Empty;
    [ObservableProperty] private string _cashierName = string.Empty;
    /// <summary>
    /// Holds this code only until Initialize replaces it.
    /// </summary>
    [ObservableProperty] private string _baseCurrencyCode = "CUP";
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _change;

    /// <summary>True when the sale was rung up at stock cost.</summary>
    [ObservableProperty] private bool _isAtCost;

    /// <summary>Whether the sale may still be cancelled from the receipt; the host decides it.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelSaleCommand))]
    private bool _canCancel;

    public event System.Action<bool>? RequestClose;

    public ReceiptDialogViewModel(IPrintService printService, ILocalizationService loc)
    {
        _printService = printService;
        _loc = loc;
        // Items and Payments are get-only, so they are created once here and later refilled in
        // place.
        Items = new ObservableCollection<ReceiptLineItem>();
        Payments = new ObservableCollection<ReceiptPaymentLine>();
        _profitText = string.Empty;
        _marginText = string.Empty;
    }

    public ObservableCollection<ReceiptLineItem> Items { get; }

    /// <summary>Payment rows for the receipt; each row can run the confirm action.</summary>
    public ObservableCollection<ReceiptPaymentLine> Payments { get; }

    public bool HasChange => Change > 0;

    /// <summary>Profit summary text, blank when no profit is shown.</summary>
    [ObservableProperty] private string _profitText;
    [ObservableProperty] private string _marginText;

    public bool HasProfit => ProfitText.Length > 0;

    /// <summary>Shows the sale's profit summary, or hides it when <paramref name="profit"/> is null.</summary>
    public void ShowProfit(SaleProfitResult? profit)
    {
        ProfitText = profit is null ? string.Empty : ProfitPresentation.Amount(profit);
        MarginText = profit is null ? string.Empty : ProfitPresentation.Margin(profit);
        // HasProfit is computed from ProfitText and gets no generated notification, so it is
        // raised here after both texts are set.
        OnPropertyChanged(nameof(HasProfit));
    }

    /// <summary>Supplies the delegate the confirm action runs for a payment row.</summary>
    public Func<Guid, Task>? ConfirmPaymentHandler { get; set; }

    /// <summary>Supplies the delegate the cancel action runs for the whole sale.</summary>
    public Func<Task>? CancelHandler { get; set; }

    public void Initialize(
        string businessName,
        string saleNumber,
        DateTime date,
        string cashierName,
        string baseCurrencyCode,
        IReadOnlyList<ReceiptLineItem> items,
        IReadOnlyList<ReceiptPaymentLine> payments,
        decimal total,
        decimal change,
        bool atCost = false)
    {
        BusinessName = businessName;
        SaleNumber = saleNumber;
        // In a custom format, '/' and ':' become the current culture's date and time separators,
        // so a culture that uses dots prints the date as dd.MM.yyyy.
        DateText = LocalDay.ToLocal(date).ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        CashierName = cashierName;
        BaseCurrencyCode = baseCurrencyCode;
        Total = total;
        Change = change;
        IsAtCost = atCost;
        // Clearing and refilling the same collections keeps the bound views attached, and a second
        // Initialize call does not add to earlier rows.
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        Payments.Clear();
        foreach (var pay in payments)
            Payments.Add(pay);
        // HasChange derives from Change and has no notification of its own, so it is raised by
        // hand after Change is set.
        OnPropertyChanged(nameof(HasChange));
    }

    [RelayCommand]
    private void Print()
    {
        // The already-formatted DateText is passed in, so the printed date matches the one on
        // screen.
        var document = SaleReceiptPrintDocumentBuilder.Build(
            BusinessName, SaleNumber, DateText, CashierName, BaseCurrencyCode,
            Items, Payments, Total, Change, HasChange, _loc);
        _printService.Print(document, _loc.Get("Str_POS_ReceiptTitle"));
    }

    [RelayCommand]
    private async Task ConfirmPayment(ReceiptPaymentLine? line)
    {
        // A null row or a missing handler makes the command return without doing anything.
        if (line is null || ConfirmPaymentHandler is null) return;
        await ConfirmPaymentHandler(line.PaymentId);
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private Task CancelSale() => CancelHandler?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Passes true on every close, because the receipt has no cancel outcome.
    /// </summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke(true);
}
