using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Orders;

/// <summary>
/// Settles an order that already exists: takes the customer's remaining balance in one or more methods,
/// builds a sale payment for each, and hands them back so the caller can record them against the current
/// shift. Confirming requires the payments to balance; nothing is written here.
/// </summary>
public partial class OrderPaymentDialogViewModel : ObservableObject, IDialogViewModel
{
    private Guid _organizationId;
    private Guid _saleId;
    private Guid _shiftId;

    public OrderPaymentDialogViewModel(IEnumerable<IPaymentQrPayloadBuilder> qrPayloadBuilders, IQrCodeService qrCodeService, ILocalizationService loc)
    {
        Composer = new PaymentComposerViewModel(qrPayloadBuilders, qrCodeService, loc);
        Composer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PaymentComposerViewModel.IsBalanced)) ConfirmCommand.NotifyCanExecuteChanged();
        };
    }

    public event Action<bool>? RequestClose;

    public PaymentComposerViewModel Composer { get; }

    /// <summary>The order being settled, shown so the cashier does not take the wrong customer's money.</summary>
    public string OrderNumber { get; private set; } = string.Empty;
    public string CustomerName { get; private set; } = string.Empty;
    public string OrderCurrencyCode { get; private set; } = string.Empty;
    public decimal Balance { get; private set; }

    /// <summary>The payments to record against the order.</summary>
    public IReadOnlyList<SalePayment> Result { get; private set; } = [];

    public void Initialize(
        SaleRow row,
        Guid shiftId,
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToOrderCurrency,
        IReadOnlyList<PaymentAccount> accounts)
    {
        _organizationId = row.Sale.OrganizationId;
        _saleId = row.Id;
        _shiftId = shiftId;
        Composer.QrReference = SaleQrReference.For(row.Sale.Id, row.Sale.Sequence);

        OrderNumber = row.Number;
        CustomerName = row.CustomerName;
        OrderCurrencyCode = row.CurrencyCode;
        Balance = row.Balance;

        // The composer starts in the currency the order is kept in.
        var orderCurrency = currencies.FirstOrDefault(c => c.Id == row.Sale.CurrencyId);
        Composer.Initialize(row.Balance, currencies, ratesToOrderCurrency, accounts, allowConfirmation: true, defaultCurrency: orderCurrency);
    }

    private bool CanConfirm() => Composer.IsBalanced;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        var lines = Composer.BuildLines(separateQuickRows: false);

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
            ConfirmedAt = l.Confirmed ? DateTime.UtcNow : null,
        }).ToList();

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
