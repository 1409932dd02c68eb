/*
 * Shows one order in a dialog, read-only, and prints it as a voucher. Initialize must run first:
 * it copies the status, customer, notes, due date, totals and cancellation reason from a SaleRow
 * into observable properties, and fills Lines and Payments. Print reads only that state. It turns
 * the collections into voucher rows, builds a document and sends it to the print service. Close
 * tells the hosting dialog to shut with a false result. OrderPaymentRow pairs each payment with
 * its display label.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// Read-only view of an order: what it holds, what it owes, and the payments made toward settling it.
/// </summary>
public partial class OrderDetailViewModel : ObservableObject, IDialogViewModel
{
    private readonly IPrintService _printService;
    private readonly ILocalizationService _loc;

    public OrderDetailViewModel(IPrintService printService, ILocalizationService loc)
    {
        _printService = printService;
        _loc = loc;

        Lines = [];
        Payments = [];
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<SaleItem> Lines { get; }
    public ObservableCollection<OrderPaymentRow> Payments { get; }

    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _currencyCode = string.Empty;
    [ObservableProperty] private string _statusLabel = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _amountPaid;
    [ObservableProperty] private decimal _balance;
    [ObservableProperty] private string _cancellationReason = string.Empty;

    /// <summary>Whether the footer carries a note. <see cref="Notes"/> is never null.</summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>Whether the order was cancelled, so <see cref="CancellationReason"/> holds why.</summary>
    public bool WasCancelled => !string.IsNullOrWhiteSpace(CancellationReason);

    /// <summary>Whether any payment is on record, settled or awaiting confirmation.</summary>
    public bool HasPayments => Payments.Count > 0;

    /// <summary>
    /// Null notes and a null cancellation reason become empty strings, which keeps the promise that
    /// Notes is never null. Items are appended in sale order, and payments are appended oldest
    /// first.
    /// </summary>
    public void Initialize(SaleRow row, string statusLabel, string? cancellationReason)
    {
        CustomerName = row.CustomerName;
        CurrencyCode = row.CurrencyCode;
        StatusLabel = statusLabel;
        Notes = row.Sale.Notes ?? string.Empty;
        DueDate = row.DueDate;
        Total = row.Sale.Total;
        AmountPaid = row.Sale.AmountPaid;
        Balance = row.Sale.Balance;
        CancellationReason = cancellationReason ?? string.Empty;

        foreach (var item in row.Sale.Items) Lines.Add(item);

        foreach (var payment in row.Sale.Payments.OrderBy(p => p.CreatedAt))
        {
            // The label gets the confirmed flag, which is the inverse of IsPendingConfirmation.
            // When a QR reference exists it is appended, so label L with reference R becomes "L ·
            // R".
            Payments.Add(new OrderPaymentRow(
                payment,
                SalePresentation.PaymentMethodLabel(_loc, payment.Method, !payment.IsPendingConfirmation)
                + (string.IsNullOrWhiteSpace(payment.QrReference) ? string.Empty : " · " + payment.QrReference)));
        }

        // These computed properties have no generated change notifications, so they are raised
        // once here after every source value is set. Without this, bindings would keep their
        // first, empty-state values.
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(WasCancelled));
        OnPropertyChanged(nameof(HasPayments));
    }

    public void Close() => RequestClose?.Invoke(false);

    [RelayCommand]
    private void Print()
    {
        // A blank description prints as the localized not-available text. Quantities use the
        // catalog formatter, and subtotals use two decimals in the current culture.
        var lines = Lines.Select(l => new OrderVoucherLine(
            !string.IsNullOrWhiteSpace(l.Description) ? l.Description : _loc.Get("Str_Common_NA"),
            CatalogTextFormat.Quantity(l.Quantity, CultureInfo.CurrentCulture),
            l.Subtotal.ToString("N2", CultureInfo.CurrentCulture))).ToList();

        // Payment times are converted to local time before being formatted as a date. The rows
        // keep the same oldest-first order that Initialize used to fill Payments.
        var payments = Payments.Select(p => new OrderVoucherPayment(
            LocalDay.ToLocal(p.CreatedAt).ToString("dd/MM/yyyy", CultureInfo.CurrentCulture),
            p.MethodLabel,
            p.Amount.ToString("N2", CultureInfo.CurrentCulture))).ToList();

        // A missing due date prints as the same not-available text used for blank descriptions.
        var document = OrderVoucherPrintDocumentBuilder.Build(
            CustomerName,
            StatusLabel,
            DueDate is { } due ? due.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture) : _loc.Get("Str_Common_NA"),
            CurrencyCode,
            lines,
            payments,
            Total,
            AmountPaid,
            Balance,
            Notes,
            CancellationReason,
            _loc);

        _printService.Print(document, _loc.Get("Str_Common_Print"));
    }
}

/// <summary>A payment on the order, with the label its method is shown under.</summary>
public record OrderPaymentRow(SalePayment Payment, string MethodLabel)
{
    /// <summary>
    /// These members forward to the wrapped payment, so the row always matches its payment.
    /// </summary>
    public decimal Amount => Payment.Amount;
    public DateTime CreatedAt => Payment.CreatedAt;
    public bool IsPending => Payment.IsPendingConfirmation;
}
