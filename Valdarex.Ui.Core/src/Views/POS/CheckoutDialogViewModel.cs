/*
 * Wraps a PaymentComposerViewModel, which holds the payment lines and their totals, and adds
 * customer picking, an order-mode deposit and the close signal. The caller builds the dialog,
 * calls Initialize, and may later push new rates or a new total while it stays open. Confirm and
 * ConfirmKeepOpen copy the change, customer and composed lines into the result properties before
 * raising RequestClose(true). Cancel, or a total of zero or less, raises RequestClose(false).
 * Which commands are enabled follows the composer's IsBalanced and HasPayment through the
 * PropertyChanged hook set up in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Mvvm;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>
/// POS checkout — the cashier composes the payment lines for the sale and confirms them.
/// </summary>
public partial class CheckoutDialogViewModel : ObservableObject, IDialogViewModel
{
    /// <summary>Raised when the cashier confirms or cancels; true = charge with <see cref="Result"/>.</summary>
    public event Action<bool>? RequestClose;

    /// <summary>The payment composer — shared engine.</summary>
    public PaymentComposerViewModel Composer { get; }

    /// <summary>
    /// Stable identity of the sale — built once; the payment QR reference is derived from it.
    /// </summary>
    public Guid SaleId { get; } = Guid.NewGuid();
    
    // ---- delegation to the composer ----------------------------------
    public decimal Total => Composer.Total;
    /// <summary>
    /// Both delegating properties read the composer each time and raise no change events of their
    /// own, so Initialize and ApplyTotal raise those events by name after updating the composer.
    /// </summary>
    public string BaseCurrencyCode => Composer.BaseCurrencyCode;

    // ---- customer picker (sale mode only) -----------------------------
    /// <summary>False when the dialog hides the customer picker.</summary>
    public bool ShowCustomer { get; private set; } = true;

    /// <summary>True in order mode — enables the on-order deposit button.</summary>
    public bool IsOrder { get; private set; }

    /// <summary>
    /// True when the cashier kept the order open for a later payment instead of charging it
    /// now.
    /// </summary>
    public bool KeepOpen { get; private set; }

    /// <summary>
    /// Kept in step with the picker by the NotifyPropertyChangedFor attribute on the backing field.
    /// </summary>
    public bool HasCustomer => SelectedCustomer is not null;

    /// <summary>The chosen customer, if any.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomer))]
    private Customer? _selectedCustomer;
    /// <summary>
    /// Filled by Initialize only when the picker is shown; customers created through the inline
    /// form are added here as well.
    /// </summary>
    public ObservableCollection<Customer> Customers { get; } = new();

    /// <summary>Inline form that creates a customer on the fly.</summary>
    public InlineFormViewModel CustomerForm { get; private set; } = null!;
    /// <summary>
    /// Kept in a field so the form's submit callback reads whichever creator the latest Initialize
    /// set; when it is null, submitting the form does nothing.
    /// </summary>
    private Func<string, string?, Task<Customer>>? _createCustomerAsync;

    /// <summary>The confirmed payment lines.</summary>
    public IReadOnlyList<CheckoutPaymentLine> Result { get; private set; } = [];
    /// <summary>Change due to hand back; 0 before confirm.</summary>
    public decimal ConfirmedChange { get; private set; }

    /// <summary>Customer chosen at the cashier counter, if any.</summary>
    public Guid? ConfirmedCustomerId { get; private set; }

    /// <summary>
    /// The composer is created once per dialog instance, and its QR reference is fixed from SaleId
    /// with order 0, so reinitializing keeps the same reference.
    /// </summary>
    public CheckoutDialogViewModel(
        IEnumerable<IPaymentQrPayloadBuilder> qrPayloadBuilders,
        IQrCodeService qrCodeService,
        ILocalizationService loc)
    {
        Composer = new PaymentComposerViewModel(qrPayloadBuilders, qrCodeService, loc)
        {
            // Derived from the sale's Id; order 0.
            QrReference = SaleQrReference.For(SaleId, 0),
        };

        Composer.PropertyChanged += (_, e) =>
        {
            // A raw keypad edit changes Total / IsBalanced without going through
            // ApplyRates, so the Confirm guard must re-evaluate here too.
            if (e.PropertyName is nameof(PaymentComposerViewModel.IsBalanced)
                or nameof(PaymentComposerViewModel.HasPayment))
            {
                // Both commands are re-queried on either change: Confirm depends on IsBalanced and
                // ConfirmKeepOpen on HasPayment.
                ConfirmCommand.NotifyCanExecuteChanged();
                ConfirmKeepOpenCommand.NotifyCanExecuteChanged();
            }

        };
    }

    /// <summary>Loads the total, currencies, rates, payment accounts and customers for a new checkout.</summary>
    public void Initialize(decimal total,
                           IReadOnlyList<Currency> currencies,
                           IReadOnlyDictionary<Guid, decimal> ratesToBase,
                           IReadOnlyList<PaymentAccount> paymentAccounts,
                           IReadOnlyList<Customer>? customers = null,
                           Func<string, string?, Task<Customer>>? createCustomerAsync = null,
                           bool showCustomer = true,
                           bool isOrder = false)
    {
        IsOrder = isOrder;
        KeepOpen = false;
        ShowCustomer = showCustomer;
        // Clears any customer chosen in an earlier checkout before the list is reloaded, so a
        // reused dialog starts with no customer.
        SelectedCustomer = null;
        Customers.Clear();
        // When the picker is hidden, the list stays empty even if customers were passed in.
        if (showCustomer)
            foreach (var c in customers ?? []) Customers.Add(c);
        _createCustomerAsync = createCustomerAsync;
        // A new form is built on every Initialize and replaces the previous instance.
        CustomerForm = new InlineFormViewModel(async form =>
        {
            if (_createCustomerAsync is null) return;
            // The name is trimmed and the secondary field goes through Blank, so "   " becomes
            // null and " 555 " becomes "555".
            var created = await _createCustomerAsync(form.Name.Trim(), Blank(form.Secondary));
            // The new customer is appended and selected at once, which also raises HasCustomer.
            Customers.Add(created);
            SelectedCustomer = created;
        });
        Composer.Initialize(total, currencies, ratesToBase, paymentAccounts);
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(BaseCurrencyCode));
    }

    /// <summary>Refresh FX rates on an already-open dialog and re-price the totals.</summary>
    public void ApplyRates(IReadOnlyDictionary<Guid, decimal> ratesToBase)
        => Composer.ApplyRates(ratesToBase);

    /// <summary>
    /// A new total reached this already-open tab — typically barcodes scanned while
    /// Checkout was open (in either direction: an item added raises it, a removed one
    /// lowers it). Re-prices the entry grid. A total of zero or less closes the dialog
    /// instead: nothing lives on the Checkout tab without items to charge for.
    /// </summary>
    public void ApplyTotal(decimal total)
    {
        // The composer is left untouched here, and the close is reported as a cancel rather than a
        // charge.
        if (total <= 0m)
        {
            RequestClose?.Invoke(false);
            return;
        }
        Composer.ApplyTotal(total);
        OnPropertyChanged(nameof(Total));
    }

    private bool CanConfirm() => Composer.IsBalanced;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Change, customer and lines are all captured at the moment of confirming, so the caller
        // reads one consistent snapshot.
        ConfirmedChange = Composer.Change;
        // A hidden picker always yields null, even if a customer is still selected.
        ConfirmedCustomerId = ShowCustomer ? SelectedCustomer?.Id : null;
        Result = Composer.BuildLines();
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Unlike Confirm, a deposit needs no balance, only order mode and at least one payment.
    /// </summary>
    private bool CanConfirmKeepOpen() => IsOrder && Composer.HasPayment;

    /// <summary>
    /// On-order deposit: hand the composed payment lines back and keep the order open, so
    /// the caller queues the sale instead of charging it. <c>Result</c> is the deposit's
    /// payment lines — the same shape a full charge returns.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirmKeepOpen))]
    private void ConfirmKeepOpen()
    {
        KeepOpen = true;
        ConfirmedChange = Composer.Change;
        // A deposit never returns a customer id, whatever the picker holds.
        ConfirmedCustomerId = null;
        Result = Composer.BuildLines();
        RequestClose?.Invoke(true);
    }

    [RelayCommand] private void ClearCustomer() => SelectedCustomer = null;

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// Maps null, empty or whitespace to null, and trims any other value.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
