using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// One payment applied to a sale: 'Efectivo' or 'Transferir'. The amount is recorded in the line's
/// currency; <see cref="BaseAmount"/> is its equivalent in the company's base currency. Only cash
/// lets the user choose the currency.
/// </summary>
public partial class PaymentLine : ObservableObject
{
    private readonly PaymentComposerViewModel _owner;

    public Guid Id { get; } = Guid.NewGuid();

    [ObservableProperty] private string _title = string.Empty;

    /// <summary>The payment method this line is on.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash)), NotifyPropertyChangedFor(nameof(IsTransfer)), NotifyPropertyChangedFor(nameof(CanChooseCurrency)), NotifyPropertyChangedFor(nameof(IsPending)), NotifyPropertyChangedFor(nameof(ShowQrCard)), NotifyPropertyChangedFor(nameof(ShowPendingBox)), NotifyPropertyChangedFor(nameof(ShowConfirmedBanner))]
    private PaymentLineMethod _method;

    public bool IsCash => Method is PaymentLineMethod.Cash;
    public bool IsTransfer => Method is PaymentLineMethod.Transfer;

    public IReadOnlyList<PaymentLineMethod> Methods => _owner.AvailableMethods;

    /// <summary>The line's currency. Only cash lines let the user change it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrencyCode)), NotifyPropertyChangedFor(nameof(CurrencyLabel)), NotifyPropertyChangedFor(nameof(IsBaseCurrency)), NotifyPropertyChangedFor(nameof(ShowEquivalent)), NotifyPropertyChangedFor(nameof(EquivalentText)), NotifyPropertyChangedFor(nameof(QrAccountLine)), NotifyPropertyChangedFor(nameof(SelectedCurrency))]
    private Guid _currencyId;

    public string CurrencyCode => _owner.CodeOf(CurrencyId);
    public string CurrencyLabel => _owner.LabelOf(CurrencyId);
    public bool IsBaseCurrency => CurrencyId == _owner.BaseCurrencyId;

    /// <summary>The company's active currencies on offer.</summary>
    public IReadOnlyList<PaymentCurrencyOption> CurrencyOptions => _owner.CurrencyOptions;

    /// <summary>True when there's more than one currency to choose between.</summary>
    public bool HasCurrencyChoices => _owner.HasCurrencyChoices;

    /// <summary>Whether the user can switch this line's currency — only cash lines can.</summary>
    public bool CanChooseCurrency => IsCash;

    /// <summary>
    /// The option matching <see cref="CurrencyId"/>. Picking a different one on a cash line changes
    /// the line's currency through the owner.
    /// </summary>
    public PaymentCurrencyOption? SelectedCurrency
    {
        get => _owner.CurrencyOptions.FirstOrDefault(o => o.CurrencyId == CurrencyId);
        set
        {
            if (value is not null && IsCash && value.CurrencyId != CurrencyId) _owner.ChangeCurrency(this, value.CurrencyId);
            else OnPropertyChanged(nameof(SelectedCurrency));
        }
    }

    /// <summary>The applied rate for this line's <see cref="CurrencyId"/> (base per one unit).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseAmount))]
    [NotifyPropertyChangedFor(nameof(EquivalentText))]
    private decimal _appliedRate;

    /// <summary>The amount tendered by this line, in this line's <see cref="CurrencyId"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BaseAmount)), NotifyPropertyChangedFor(nameof(HasAmount)), NotifyPropertyChangedFor(nameof(EquivalentText)), NotifyPropertyChangedFor(nameof(QrAccountLine)), NotifyPropertyChangedFor(nameof(IsPending)), NotifyPropertyChangedFor(nameof(ShowQrCard)), NotifyPropertyChangedFor(nameof(ShowPendingBox)), NotifyPropertyChangedFor(nameof(ShowConfirmedBanner))]
    private decimal _amount;

    /// <summary>The amount in the company's base currency.</summary>
    public decimal BaseAmount => Amount * AppliedRate;

    public bool HasAmount => Amount > 0m;

    public bool ShowEquivalent => !IsBaseCurrency;

    public string EquivalentText => IsBaseCurrency ? string.Empty : _owner.EquivalentTextOf(this);

    /// <summary>This transfer line's account options.</summary>
    public ObservableCollection<PaymentAccountOption> AccountOptions { get; } = [];

    /// <summary>For transfer lines, the account this line is currently pointed at.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedAccountOption))]
    [NotifyPropertyChangedFor(nameof(SectionLabel)), NotifyPropertyChangedFor(nameof(QrAccountLine))]
    private PaymentAccount? _account;

    [ObservableProperty]
    private object? _qr;

    /// <summary>The operation reference entered for this line ('No. operación / ID').</summary>
    [ObservableProperty]
    private string _reference = string.Empty;

    /// <summary>Whether the payment on this line has been confirmed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPending)), NotifyPropertyChangedFor(nameof(ShowPendingBox)), NotifyPropertyChangedFor(nameof(ShowConfirmedBanner)), NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _isConfirmed;

    /// <summary>Inline, line-scoped validation message.</summary>
    [ObservableProperty]
    private string _error = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private bool _canRemove;

    internal PaymentLine(PaymentComposerViewModel owner, Guid currencyId, decimal appliedRate)
    {
        _owner = owner;
        _currencyId = currencyId;
        _appliedRate = appliedRate;
    }

    /// <summary>Resource key of the label for a method.</summary>
    public static string LabelKey(PaymentLineMethod method) => method is PaymentLineMethod.Transfer
        ? "Str_POS_Payment_TransferOrQr"
        : SalePresentation.PaymentMethodKey(PaymentMethod.Cash);

    /// <summary>
    /// The option matching <see cref="Account"/>. Picking a different one points the line at that
    /// account through the owner.
    /// </summary>
    public PaymentAccountOption? SelectedAccountOption
    {
        get => AccountOptions.FirstOrDefault(o => o.Account.Id == Account?.Id);
        set
        {
            if (value is not null && value.Account.Id != Account?.Id)
            {
                _owner.ChooseAccount(this, value);
            }
            else
            {
                OnPropertyChanged(nameof(SelectedAccountOption));
            }
        }
    }

    /// <summary>True when this is a transfer line with a non-empty amount that is not yet confirmed.</summary>
    public bool IsPending => IsTransfer && HasAmount && !IsConfirmed;

    /// <summary>True when this is a transfer line with a non-empty amount.</summary>
    public bool ShowQrCard => IsTransfer && HasAmount;

    /// <summary>True when this transfer line shows the pending area; follows <see cref="IsPending"/>.</summary>
    public bool ShowPendingBox => IsPending;

    /// <summary>True on a transfer line with a non-empty amount that is confirmed.</summary>
    public bool ShowConfirmedBanner => IsTransfer && HasAmount && IsConfirmed;

    public string StatusText => _owner.StatusTextOf(this);
    public string SectionLabel => _owner.SectionLabelOf(this);
    public string QrAccountLine => _owner.QrAccountLineOf(this);

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove() => _owner.RemoveLine(this);

    [RelayCommand]
    private void Confirm() => IsConfirmed = true;

    /// <summary>Lets the owner raise change notifications for derived properties.</summary>
    internal void Raise(string propertyName) => OnPropertyChanged(propertyName);
}
