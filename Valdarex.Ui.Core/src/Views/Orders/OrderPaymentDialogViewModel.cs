/*
 * Collects payments against an order's outstanding balance through an embedded
 * PaymentComposerViewModel. Initialize stores the order, shift and organization ids, seeds the
 * composer with the balance, currencies, rates and accounts, and decides whether delivery may be
 * requested. The composer's IsBalanced and Remaining decide whether the two confirm commands are
 * enabled. Confirming turns the composer's lines into SalePayment entities in Result and then
 * closes with true; DeliverRequested tells the caller which button was used. Cancel closes with
 * false and leaves Result empty.
 */
using System.Collections.Generic;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>Settles an existing order with one or more payments, held or confirmed.</summary>
public partial class OrderPaymentDialogViewModel : ObservableObject, IDialogViewModel
{
    private Guid _organizationId;
    private Guid _saleId;
    private Guid _shiftId;
    /// <summary>
    /// Set by Initialize; gates both ShowDeliverNow and the deliver command.
    /// </summary>
    private bool _canDeliver;

    public event Action<bool>? RequestClose;

    public PaymentComposerViewModel Composer { get; }

    /// <summary>Order number shown on the header.</summary>
    public string OrderNumber { get; private set; } = string.Empty;

    /// <summary>Customer shown on the header.</summary>
    public string CustomerName { get; private set; } = string.Empty;

    /// <summary>ISO code of the order's currency.</summary>
    public string OrderCurrencyCode { get; private set; } = string.Empty;

    /// <summary>Outstanding balance.</summary>
    public decimal Balance { get; private set; }

    /// <summary>
    /// Empty until a confirm command runs.
    /// </summary>
    public IReadOnlyList<SalePayment> Result { get; private set; } = Array.Empty<SalePayment>();

    /// <summary>Whether a "Confirm and deliver" button is offered.</summary>
    public bool ShowDeliverNow => _canDeliver;

    /// <summary>True when the user chose "Confirm and deliver" rather than plain "Confirm".</summary>
    public bool DeliverRequested { get; private set; }

    public OrderPaymentDialogViewModel(
        IEnumerable<IPaymentQrPayloadBuilder> qrPayloadBuilders,
        IQrCodeService qrCodeService, ILocalizationService loc)
    {
        Composer = new PaymentComposerViewModel(qrPayloadBuilders, qrCodeService, loc);
        // Without this handler the confirm buttons would keep the enabled state computed when the
        // dialog opened, since the commands cannot observe the composer themselves.
        Composer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PaymentComposerViewModel.IsBalanced)
                || e.PropertyName == nameof(PaymentComposerViewModel.Remaining))
            {
                ConfirmCommand.NotifyCanExecuteChanged();
                ConfirmAndDeliverCommand.NotifyCanExecuteChanged();
            }
        };
    }

    public void Initialize(
        SaleRow row,
        Guid shiftId,
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToOrderCurrency,
        IReadOnlyList<PaymentAccount> accounts,
        bool canDeliver = false)
    {
        _canDeliver = canDeliver;
        _organizationId = row.Sale.OrganizationId;
        _saleId = row.Id;
        _shiftId = shiftId;
        Composer.QrReference = SaleQrReference.For(row.Sale.Id, row.Sale.Sequence);
        OrderNumber = row.Number;
        CustomerName = row.CustomerName;
        OrderCurrencyCode = row.CurrencyCode;
        Balance = row.Balance;
        // FirstOrDefault yields null when the order's currency is absent from the list, and that
        // null is passed on as orderCurrency.
        var orderCurrency = currencies.FirstOrDefault(c => c.Id == row.Sale.CurrencyId);
        Composer.Initialize(
            row.Balance, currencies, ratesToOrderCurrency, accounts,
            allowUnderpayment: true, targetCurrency: orderCurrency);
    }

    private bool CanConfirm() => Composer.IsBalanced;
    /// <summary>
    /// Delivery needs the balance fully covered: Remaining must be exactly zero on top of
    /// IsBalanced, which alone is enough for plain Confirm.
    /// </summary>
    private bool CanConfirmAndDeliver() => _canDeliver && Composer.IsBalanced && Composer.Remaining == 0;

    [RelayCommand(CanExecute = nameof(CanConfirmAndDeliver))]
    private void ConfirmAndDeliver()
    {
        // Result and DeliverRequested are set before RequestClose, so a handler of the close event
        // already sees them.
        Collect();
        DeliverRequested = true;
        RequestClose?.Invoke(true);
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        Collect();
        RequestClose?.Invoke(true);
    }

    private void Collect()
    {
        // Each composer line becomes one SalePayment tied to this sale, shift and organization.
        // Confirmed lines are stamped with the current UTC time, and pending ones keep ConfirmedAt
        // null.
        var lines = Composer.BuildLines();
        Result = lines.Select(l => new SalePayment
        {
            OrganizationId = _organizationId,
            SaleId = _saleId,
            ShiftId = _shiftId,
            Method = l.Method,
            Amount = l.Amount,
            CurrencyId = l.CurrencyId,
            AppliedRate = l.AppliedRate,
            PaymentAccountId = l.PaymentAccountId,
            Reference = l.Reference,
            QrReference = l.QrReference,
            ConfirmedAt = l.Confirmed ? DateTime.UtcNow : null
        }).ToList();
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
