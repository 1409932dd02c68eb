/*
 * Shows one order read-only and prints it as a voucher. Initialize copies everything from a
 * SaleRow into observable properties and two collections, then raises change notices for the
 * computed flags, so it must run before the dialog is shown. Print reads only those copied values,
 * turns lines and payments into formatted strings for OrderVoucherPrintDocumentBuilder and hands
 * the result to IPrintService. Opening the customer is delegated to a callback carried by the row;
 * when the row has none the command does nothing and CanOpenCustomer is false.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>Read-only detail of one order.</summary>
public partial class OrderDetailViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Callback taken from the row; null means no customer can be opened.
    /// </summary>
    private Func<Task>? _openCustomer;

    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _currencyCode = string.Empty;
    [ObservableProperty] private string _statusLabel = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _amountPaid;
    [ObservableProperty] private decimal _balance;
    [ObservableProperty] private string _cancellationReason = string.Empty;

    public event Action<bool>? RequestClose;

    public OrderDetailViewModel(IPrintService printService, ILocalizationService loc)
    {
        _printService = printService;
        _loc = loc;
        Lines = new ObservableCollection<SaleItem>();
        Payments = new ObservableCollection<OrderPaymentRow>();
    }

    public ObservableCollection<SaleItem> Lines { get; }
    public ObservableCollection<OrderPaymentRow> Payments { get; }

    /// <summary>
    /// HasNotes, WasCancelled and HasPayments are computed, so bindings refresh only when
    /// Initialize raises their names explicitly.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    public bool WasCancelled => !string.IsNullOrWhiteSpace(CancellationReason);

    public bool HasPayments => Payments.Count > 0;

    public void Initialize(SaleRow row, string statusLabel, string? cancellationReason)
    {
        _openCustomer = row.OpenCustomer;
        // Raised by hand because CanOpenCustomer reads the field, not an observable property.
        OnPropertyChanged(nameof(CanOpenCustomer));
        CustomerName = row.CustomerName;
        CurrencyCode = row.CurrencyCode;
        StatusLabel = statusLabel;
        Notes = row.Sale.Notes ?? string.Empty;
        DueDate = row.DueDate;
        Total = row.Sale.Total;
        AmountPaid = row.Sale.AmountPaid;
        Balance = row.Sale.Balance;
        CancellationReason = cancellationReason ?? string.Empty;

        // Appends to Lines and Payments without clearing them first.
        foreach (var item in row.Sale.Items)
            Lines.Add(item);
        // Payments are listed oldest first. Each label is the method name in its confirmed or
        // pending form, where the flag passed is true when the payment is not pending. When a QR
        // reference exists, " · " and that reference follow the name.
        foreach (var payment in row.Sale.Payments.OrderBy(p => p.CreatedAt))
            Payments.Add(new OrderPaymentRow(
                payment,
                SalePresentation.PaymentMethodLabel(_loc, payment.Method, !payment.IsPendingConfirmation)
                    + (string.IsNullOrWhiteSpace(payment.QrReference) ? string.Empty : " · " + payment.QrReference)));

        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(WasCancelled));
        OnPropertyChanged(nameof(HasPayments));
    }

    public bool CanOpenCustomer => _openCustomer is not null;

    [RelayCommand]
    private async Task OpenCustomer()
    {
        if (_openCustomer is not null)
            await _openCustomer();
    }

    /// <summary>
    /// Closing reports false, as nothing is changed here.
    /// </summary>
    public void Close() => RequestClose?.Invoke(false);

    [RelayCommand]
    private void Print()
    {
        // A blank description prints the localized not-available text. Subtotals use N2, which
        // gives two decimals with the culture's group separator: 1234.5 becomes 1,234.50 in an
        // English culture.
        var lines = Lines.Select(l => new OrderVoucherLine(
            string.IsNullOrWhiteSpace(l.Description) ? _loc.Get("Str_Common_NA") : l.Description,
            CatalogTextFormat.Quantity(l.Quantity, CultureInfo.CurrentCulture),
            l.Subtotal.ToString("N2", CultureInfo.CurrentCulture))).ToList();
        // In the dd/MM/yyyy pattern the slash becomes the current culture's date separator.
        var payments = Payments.Select(p => new OrderVoucherPayment(
            LocalDay.ToLocal(p.CreatedAt).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
            p.MethodLabel,
            p.Amount.ToString("N2", CultureInfo.CurrentCulture))).ToList();
        // An order without a due date prints the not-available text instead.
        var due = DueDate?.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture)
            ?? _loc.Get("Str_Common_NA");
        _printService.Print(
            OrderVoucherPrintDocumentBuilder.Build(
                CustomerName, StatusLabel, due, CurrencyCode,
                lines, payments, Total, AmountPaid, Balance,
                Notes, CancellationReason, _loc),
            _loc.Get("Str_Common_Print"));
    }
}

/// <summary>
/// One recorded payment of the order with its display label. A record: equality is by value.
/// </summary>
public record OrderPaymentRow(SalePayment Payment, string MethodLabel)
{
    public decimal Amount => Payment.Amount;
    public DateTime CreatedAt => Payment.CreatedAt;
    public bool IsPending => Payment.IsPendingConfirmation;
}
