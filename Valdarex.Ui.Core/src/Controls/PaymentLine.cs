/*
 * Models one line of a split payment as an observable view-model whose own state is the method,
 * currency id, snapshotted rate, amount, chosen account, QR and error, while lists, labels and
 * conversions are read from the owning composer. Changes that reach beyond the line, such as
 * switching currency, choosing an account or removing the line, are never applied here; the line
 * hands them to the owner, which owns the rules and the other lines. Generated notifications keep
 * the computed properties in step with the fields they read, and the owner can raise the rest
 * through Raise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// One line of the composed payment: a method, an amount, and — when cash — the currency.
///
/// <para>Every line carries the two things the server needs to convert it (<c>pos.sale.validate</c>): the <b>currency</b> the customer
/// pays in and the <b>rate</b> applied there — the cash currency's <c>RateOverride ?? Rate</c> for cash, the account currency's for a
/// transfer. The rate is snapshotted at composition time, the same way the payment's own <c>amount</c> is, so a rate change afterwards
/// does not re-state the sale; the same line, the same rate, on this screen and on <c>pos.sale.preview</c> (which derives the
/// line's rate the same way). The only currency a customer can pay in is the one the catalogue says may be paid — never raw reality.</para>
///
/// <para><c>Method</c>, <c>CurrencyId</c> and <c>Amount</c> are observable because a line is composed over the cash face and confirmed in
/// one shot with the database — and because each of them drives another part of the same screen: the method swaps the inputs
/// between a currency and an account, the currency re-prices the line and re-titles its face, the amount recomputes the remainder.
/// The account is observable for the same first reason: the line behind the Transfer face *is* the one the amount lives in, and it has to
/// be able to re-point itself at another account — a transfer's headline picks the whole sale, so the only way to send it nowhere
/// is for the customer to choose — without the payment composer being rebuilt around a changed line. <c>Title</c>, <c>Error</c>,
/// <c>Qr</c> and <c>CanRemove</c> are plain because one line composes exactly one payment.</para>
/// </summary>
public partial class PaymentLine : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>Per-instance identity, for the amount's two-way binding and any caller that must tell two lines apart. Never for money.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// The composer that created this line; every list, label and conversion the line shows is read
    /// from it on each get, so nothing here is cached.
    /// </summary>
    private readonly PaymentComposerViewModel _owner;

    /// <summary>
    /// Plain text for the line's face.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _title = string.Empty;
    /// <summary>
    /// The computed flags listed here are re-announced on every method change, because their
    /// getters read Method and bindings would otherwise keep the old values.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsCash), nameof(IsTransfer), nameof(CanChooseCurrency), nameof(ShowQrCard), nameof(ShowAccountPicker), nameof(IsPending), nameof(ShowPendingBox), nameof(ShowConfirmedBanner))]
    private PaymentLineMethod _method;
    /// <summary>
    /// BaseAmount is not listed because it reads only Amount and AppliedRate, so a currency change
    /// reprices the line only when AppliedRate is written too.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CurrencyCode), nameof(CurrencyLabel), nameof(IsBaseCurrency), nameof(ShowEquivalent), nameof(EquivalentText), nameof(SelectedCurrency), nameof(QrAccountLine))]
    private Guid _currencyId;
    /// <summary>
    /// The rate fixed when the line is created, and it is multiplied by Amount. For example, 50 at
    /// rate 6.96 gives a BaseAmount of 348.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(BaseAmount), nameof(EquivalentText))]
    private decimal _appliedRate;
    /// <summary>
    /// Zero means nothing has been entered yet. HasAmount is strictly greater than zero, so a
    /// negative amount also counts as empty.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(BaseAmount), nameof(HasAmount), nameof(EquivalentText), nameof(ShowQrCard), nameof(QrAccountLine), nameof(IsPending), nameof(ShowPendingBox), nameof(ShowConfirmedBanner))]
    private decimal _amount;
    /// <summary>
    /// Null means no account is set on the line. TransferLabel then falls back to the account the
    /// owner reports it would pick.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(SelectedAccountOption), nameof(TransferLabel), nameof(SectionLabel), nameof(QrAccountLine))]
    private PaymentAccount? _account;
    /// <summary>
    /// Typed as object, so the line does not depend on how the QR is rendered.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private object? _qr;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _error = string.Empty;
    /// <summary>The operation reference entered for this line ('No. operación / ID').</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _reference = string.Empty;
    /// <summary>Whether the payment on this line has been confirmed.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(IsPending), nameof(ShowPendingBox), nameof(ShowConfirmedBanner), nameof(StatusText))]
    private bool _isConfirmed;
    /// <summary>
    /// Whenever this flag changes, the generated RemoveCommand re-queries CanExecute, so a bound
    /// remove button enables or disables itself.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(RemoveCommand))] private bool _canRemove;

    /// <summary>
    /// Internal, so lines are made only inside this assembly. Method stays at its enum default,
    /// Amount at zero and Account at null until they are written later.
    /// </summary>
    internal PaymentLine(PaymentComposerViewModel owner, Guid currencyId, decimal appliedRate)
    {
        _owner = owner;
        // Both values go into the backing fields, not the generated properties, so construction
        // raises no PropertyChanged and runs no change hooks.
        _currencyId = currencyId;
        _appliedRate = appliedRate;
    }

    /// <summary>The label the line's face takes from its method: cash names the money, transfer names no account (the QR names it).</summary>
    public static string LabelKey(PaymentLineMethod method) => method == PaymentLineMethod.Transfer ? "Str_POS_Payment_TransferOrQr" : SalePresentation.PaymentMethodKey(PaymentMethod.Cash);

    /// <summary>
    /// IsCash and IsTransfer are computed from Method and are only refreshed through Method's
    /// notification list.
    /// </summary>
    public bool IsCash => Method == PaymentLineMethod.Cash;
    public bool IsTransfer => Method == PaymentLineMethod.Transfer;

    /// <summary>The methods this tenant genuinely runs, for the method choice — the composer's list, every line reads the same one.</summary>
    public IReadOnlyList<PaymentLineMethod> Methods => _owner.AvailableMethods;

    /// <summary>The ISO 4217 code of what this line is paid in — a transfer is always the base currency.</summary>
    public string CurrencyCode => _owner.CodeOf(CurrencyId);

    /// <summary>Code plus locale symbol — the way money is named anywhere on screen.</summary>
    public string CurrencyLabel => _owner.LabelOf(CurrencyId);

    /// <summary>A base-currency line has nothing to convert: the line hides its equivalent and says why.</summary>
    public bool IsBaseCurrency => CurrencyId == _owner.BaseCurrencyId;

    /// <summary>The cash currencies this customer may pay in, each already carrying the rate the server would apply — the same list drives the chooser and the equivalent, so they cannot disagree.</summary>
    public IReadOnlyList<PaymentCurrencyOption> CurrencyOptions => _owner.CurrencyOptions;

    /// <summary>Whether there is anywhere else to pay in ("solo si el cliente realmente tiene opciones").</summary>
    public bool HasCurrencyChoices => _owner.HasCurrencyChoices;

    /// <summary>Only a cash line has a currency at all: a transfer is a destination, not a currency — so it is paid in the base currency and nothing else (<c>pos.sale.validate</c>).</summary>
    public bool CanChooseCurrency => IsCash;

    /// <summary>
    /// The currency this line is paid in. Writing it is what the composer's footer dropdown does: it re-prices *this* line to the
    /// new currency and lets the rest of the sale be composed in whatever suits the customer — the line is the customer's to own,
    /// which is exactly why the totals read in the sale's currency a line away while each face reads the line's own.
    /// </summary>
    public PaymentCurrencyOption? SelectedCurrency
    {
        // Matched by id against the owner's current options. This returns null when CurrencyId is
        // not among them, so a bound chooser then shows no selection.
        get => CurrencyOptions.FirstOrDefault(o => o.CurrencyId == CurrencyId);
        set
        {
            // Only a different, non-null currency on a cash line is handed to the owner, and the
            // setter never assigns CurrencyId itself. A null value, a transfer line or the same
            // currency falls to the else branch, which only re-announces the property so the bound
            // control reads back the unchanged selection.
            if (value is not null && IsCash && value.CurrencyId != CurrencyId) _owner.ChangeCurrency(this, value.CurrencyId);
            else OnPropertyChanged(nameof(SelectedCurrency));
        }
    }

    /// <summary>What this much over the wire weighs in <b>the base currency</b> — <c>pos.sale.validate</c> computes exactly <c>SUM(amount × appliedRate) &gt;= total</c> (<c>Webmvp.cs:18335</c>), so this is the product, converted back. For a base-currency line it is the amount itself (rate 1).</summary>
    public decimal BaseAmount => Amount * AppliedRate;

    /// <summary>Whether the customer has put anything in this line — the remainder, <c>r4.pos.maxTender</c> and the scanner's "+1" all ask exactly this.</summary>
    public bool HasAmount => Amount > 0;

    /// <summary>The equivalent is a *conversion* ("igual a Bs 425.00"): a base-currency line has nothing to convert, so it cannot show one — and should not show a "1.00" next to itself.</summary>
    public bool ShowEquivalent => !IsBaseCurrency;

    /// <summary>
    /// "Igual a" this line in the sale's own currency, read back from the rate the server will apply — or the *reason* there is none.
    ///
    /// <para>An estimate, by design: the server computes the same product and tests it against the total, which is all it
    /// ever believes, so this number and that test cannot disagree. Formatted as the server envelopes it — exact WHEN the product is
    /// representable, fractional WHEN it is not — so the figure a customer reads here is the figure the survey will not dispute, and
    /// the estimate never becomes the proof (<c>Localization.LocalizedValueEnvelope</c>).</para>
    ///
    /// <para>Empty for a base-currency line, which has nothing to convert.</para>
    /// </summary>
    public string EquivalentText => IsBaseCurrency ? string.Empty : _owner.EquivalentTextOf(this);

    /// <summary>This line's own transfer account, resolved the way the server resolves it: the one on the line, else the one attached to the collection process, else none for the sale to carry.</summary>
    public string TransferLabel => Account?.Alias ?? _owner.AccountTransferWouldPick(this)?.Alias ?? string.Empty;

    /// <summary>The label over the account chooser: worry the customer only when there is a choice to make ("show only when the sale carries more than one transfer account"; the server picks silently between them, so saying so would mean describing a silent decision).</summary>
    public bool ShowAccountPicker => IsTransfer && AccountOptions.Count > 1;

    /// <summary>Which account this transfer arrives in — or nothing: silence where the sale has no choice, because the server's collection process already names the account and never sends one the server did not list here.</summary>
    public ObservableCollection<PaymentAccountOption> AccountOptions { get; } = new();

    /// <summary>The selected account. Resolved by *identity* (ids are the database's rule for equality), so a choice survives the list being rebuilt — and reads as "none chosen" once that account has left the live rows or no account is set.</summary>
    public PaymentAccountOption? SelectedAccountOption
    {
        // Compares ids, not option instances, so the selection still resolves after AccountOptions
        // is refilled with new objects. When Account is null, no option matches and the result is
        // null.
        get => AccountOptions.FirstOrDefault(o => o.Account.Id == Account?.Id);
        set
        {
            // Same pattern as SelectedCurrency: a real change is delegated to the owner, and
            // anything else just re-raises the property so the control snaps back to the current
            // choice.
            if (value is not null && value.Account.Id != Account?.Id) _owner.ChooseAccount(this, value);
            else OnPropertyChanged(nameof(SelectedAccountOption));
        }
    }

    /// <summary>The QR exists once there is something for it to charge (<c>r4.pos.transferStates</c> row 2): a transfer line with a number to put in the charge — without it, the card has no honest content to show, so it does not exist.</summary>
    public bool ShowQrCard => IsTransfer && HasAmount;

    /// <summary>True when this is a transfer line with a non-empty amount that is not yet confirmed.</summary>
    public bool IsPending => IsTransfer && HasAmount && !IsConfirmed;

    /// <summary>True when this transfer line shows the pending area; follows <see cref="IsPending"/>.</summary>
    public bool ShowPendingBox => IsPending;

    /// <summary>True on a transfer line with a non-empty amount that is confirmed.</summary>
    public bool ShowConfirmedBanner => IsTransfer && HasAmount && IsConfirmed;

    public string StatusText => _owner.StatusTextOf(this);
    public string SectionLabel => _owner.SectionLabelOf(this);
    public string QrAccountLine => _owner.QrAccountLineOf(this);

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Confirm() => IsConfirmed = true;

    /// <summary>
    /// Generates RemoveCommand, which is gated on CanRemove. The line removes nothing itself; it
    /// asks the owner to take it out of the composition.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove() => _owner.RemoveLine(this);

    /// <summary>
    /// Lets the owner announce changes to properties whose inputs live on the owner, such as
    /// CurrencyOptions, EquivalentText or ShowAccountPicker after AccountOptions changes, because
    /// no generated notification tracks those.
    /// </summary>
    internal void Raise(string propertyName) => OnPropertyChanged(propertyName);
}
