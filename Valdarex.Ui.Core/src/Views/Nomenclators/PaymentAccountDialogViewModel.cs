/*
 * Drives a dialog that creates or edits a payment account. The caller runs Initialize, which loads
 * the form fields and records a snapshot of them. Confirm checks the fields and writes them into
 * Result, then raises RequestClose(true); Cancel raises RequestClose(false). Which fields are
 * required and kept depends on the selected kind: account number and notify phone for Transfer,
 * provider number and merchant name for Online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Views.Nomenclators;

public partial class PaymentAccountDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private PaymentAccount? _existing;
    private Guid _organizationId;

    [ObservableProperty] private string _alias;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsTransfer), nameof(IsOnline))]
    private PaymentAccountKindOption _selectedKind;
    [ObservableProperty] private string _accountNumber;
    [ObservableProperty] private string _notifyPhone;
    [ObservableProperty] private string _providerNumber;
    [ObservableProperty] private string _merchantName;
    [ObservableProperty] private Currency? _selectedCurrency;
    [ObservableProperty] private bool _isDefault;
    [ObservableProperty] private string _errorMessage;

    /// <summary>
    /// Holds the field values as they were at the end of Initialize. It uses the same tuple shape
    /// as CurrentSnapshot, so tuple value equality can detect edits.
    /// </summary>
    private (string, PaymentAccountKind?, string, string, string, string, Guid?, bool)? _snapshot;

    public event Action<bool>? RequestClose;

    public List<PaymentAccountKindOption> Kinds { get; }
    public List<Currency> Currencies { get; private set; }

    /// <summary>
    /// Changes to SelectedKind notify these two properties, so the fields for each kind show or
    /// hide when the user picks another kind.
    /// </summary>
    public bool IsTransfer => SelectedKind is { Kind: PaymentAccountKind.Transfer };
    public bool IsOnline => SelectedKind is { Kind: PaymentAccountKind.Online };

    public PaymentAccount? Result { get; private set; }

    public PaymentAccountDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _alias = string.Empty;
        _accountNumber = string.Empty;
        _notifyPhone = string.Empty;
        _providerNumber = string.Empty;
        _merchantName = string.Empty;
        _errorMessage = string.Empty;

        Kinds = new List<PaymentAccountKindOption>
        {
            new(PaymentAccountKind.Transfer, _loc.Get("Str_PaymentAccounts_Kind_Transfer")),
            new(PaymentAccountKind.Online, _loc.Get("Str_PaymentAccounts_Kind_Online"))
        };

        Currencies = new List<Currency>();
    }

    public void Initialize(Guid organizationId, IReadOnlyList<Currency> currencies, PaymentAccount? existing)
    {
        _organizationId = organizationId;
        _existing = existing;
        Currencies = currencies.ToList();

        Alias = existing?.Alias ?? string.Empty;
        // First throws if an existing account's kind is not Transfer or Online, because Kinds
        // holds only those two options.
        SelectedKind = Kinds.First(k => k.Kind == (existing?.Kind ?? PaymentAccountKind.Transfer));
        AccountNumber = existing?.AccountNumber ?? string.Empty;
        NotifyPhone = existing?.NotifyPhone ?? string.Empty;
        ProviderNumber = existing?.ProviderNumber ?? string.Empty;
        MerchantName = existing?.MerchantName ?? string.Empty;
        IsDefault = existing?.IsDefault ?? false;

        // An existing account whose CurrencyId is not in the list leaves SelectedCurrency null,
        // and Confirm then reports the required-field error. A new account gets the base currency,
        // or else the first currency in the list.
        var currency = existing != null
            ? Currencies.FirstOrDefault(c => c.Id == existing.CurrencyId)
            : Currencies.FirstOrDefault(c => c.IsBase) ?? Currencies.FirstOrDefault();
        SelectedCurrency = currency;

        OnPropertyChanged(nameof(Currencies));
        // The snapshot is taken last, after every field is set, so a freshly loaded dialog reports
        // no unsaved changes.
        _snapshot = CurrentSnapshot();
    }

    private (string, PaymentAccountKind?, string, string, string, string, Guid?, bool) CurrentSnapshot()
        => (Alias, SelectedKind?.Kind, AccountNumber, NotifyPhone, ProviderNumber, MerchantName, SelectedCurrency?.Id, IsDefault);

    /// <summary>
    /// This is false before Initialize, because no snapshot exists yet.
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is not null && !_snapshot.Equals(CurrentSnapshot());

    [RelayCommand]
    private void ToggleDefault() => IsDefault = !IsDefault;

    [RelayCommand]
    private void Confirm()
    {
        // This check also makes the later dereferences of SelectedKind and SelectedCurrency
        // non-null.
        if (string.IsNullOrWhiteSpace(Alias) || SelectedKind == null || SelectedCurrency == null)
        {
            ErrorMessage = _loc.Get("Str_PaymentAccounts_Required");
            return;
        }

        if (IsTransfer && string.IsNullOrWhiteSpace(AccountNumber))
        {
            ErrorMessage = _loc.Get("Str_PaymentAccounts_RequiredTransfer");
            return;
        }

        if (IsOnline && string.IsNullOrWhiteSpace(ProviderNumber))
        {
            ErrorMessage = _loc.Get("Str_PaymentAccounts_RequiredOnline");
            return;
        }

        // When editing, the existing instance is changed in place, so the caller's object gets the
        // new values.
        Result = _existing ?? new PaymentAccount { OrganizationId = _organizationId };
        Result.Alias = Alias.Trim();
        Result.Kind = SelectedKind.Kind;
        Result.CurrencyId = SelectedCurrency.Id;
        Result.IsDefault = IsDefault;
        // Fields of the kind that is not selected are cleared rather than kept. For example,
        // switching an account from Transfer to Online empties its AccountNumber.
        Result.AccountNumber = IsTransfer ? AccountNumber.Trim() : string.Empty;
        Result.NotifyPhone = IsTransfer ? NotifyPhone.Trim() : string.Empty;
        Result.ProviderNumber = IsOnline ? ProviderNumber.Trim() : string.Empty;
        Result.MerchantName = IsOnline ? MerchantName.Trim() : string.Empty;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
