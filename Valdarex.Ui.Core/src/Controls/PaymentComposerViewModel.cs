using System.Collections.ObjectModel;
using System.ComponentModel;
using Valdarex.Catalog.Entities;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// The checkout's payment step: any number of payments, each in its own currency, against one total.
/// </summary>
/// <remarks>
/// The first cash line in the configured currency answers for the rest: it takes whatever the
/// other lines leave of the total.
/// </remarks>
public partial class PaymentComposerViewModel(
    IEnumerable<IPaymentQrPayloadBuilder> qrPayloadBuilders,
    IQrCodeService qrCodeService,
    ILocalizationService loc) : ObservableObject
{
    private IEnumerable<IPaymentQrPayloadBuilder> _qrPayloadBuilders = qrPayloadBuilders;
    private IQrCodeService _qrCodeService = qrCodeService;
    private ILocalizationService _loc = loc;

    private readonly Dictionary<Guid, string> _currencyCodes = [];
    private readonly Dictionary<Guid, string> _currencyLabels = [];
    private readonly Dictionary<Guid, decimal> _rates = [];
    private readonly List<PaymentAccount> _accounts = [];
    private string _equivalentFormat = string.Empty;
    private Guid? _baseCurrencyId;

    /// <summary>
    /// Whether <see cref="Remaining"/> may be left unpaid. Only <see cref="IsBalanced"/> depends on it.
    /// </summary>
    private bool _allowUnderpayment;

    // Set while the composer is re-seating lines itself — re-keying a rate, reconciling a
    // currency's absorber — so that re-seeding is not mistaken for the customer typing.
    private bool _busy;

    /// <summary>What has to be paid, in the configured currency.</summary>
    [ObservableProperty]
    private decimal _total;

    /// <summary>The code of the currency the order is charged in.</summary>
    [ObservableProperty]
    private string _baseCurrencyCode = "CUP";

    /// <summary>A stable reference, used to join the QR code back to its transfers.</summary>
    public string QrReference { get; set; } = SaleQrReference.For(Guid.NewGuid(), 0);

    /// <summary>The payments, in the order they will be shown on the receipt.</summary>
    public ObservableCollection<PaymentLine> Lines { get; } = [];

    /// <summary>The configured currency the order is charged in.</summary>
    internal Guid? BaseCurrencyId => _baseCurrencyId;

    /// <summary>The choices for a new payment line.</summary>
    public ObservableCollection<PaymentCurrencyOption> CurrencyOptionList { get; } = [];

    /// <summary>The choices rendered by the button-group control.</summary>
    internal IReadOnlyList<PaymentCurrencyOption> CurrencyOptions => CurrencyOptionList;

    /// <summary>True when there is a real choice to make, rather than a button per line.</summary>
    public bool HasCurrencyChoices => CurrencyOptionList.Count > 1;

    /// <summary>
    /// Whether any transfer account exists at all. With none there is no answer to a pending
    /// transfer, so it would only be a way to take sales and lose them — the category is hidden
    /// rather than greyed.
    /// </summary>
    public bool CanTransfer => _accounts.Count > 0;

    private static readonly PaymentLineMethod[] CashOnly = [PaymentLineMethod.Cash];
    private static readonly PaymentLineMethod[] CashOrTransfer = [PaymentLineMethod.Cash, PaymentLineMethod.Transfer];

    /// <summary>
    /// The categories a new line can take. Cash with no transfer account, and the classic two-way
    /// picker with one. There is no third entry for a non-cash currency: those are Transfer lines
    /// in that currency, chosen among the account currencies rather than through a category.
    /// </summary>
    internal IReadOnlyList<PaymentLineMethod> AvailableMethods => CanTransfer ? CashOrTransfer : CashOnly;

    /// <summary>A currency's code, whatever its row has since become.</summary>
    internal string CodeOf(Guid currencyId) => _currencyCodes.GetValueOrDefault(currencyId, BaseCurrencyCode);

    /// <summary>A currency's translated label, for the category row to name.</summary>
    internal string LabelOf(Guid currencyId) => _currencyLabels.GetValueOrDefault(currencyId, BaseCurrencyCode);

    /// <summary>
    /// What the add control offers: a cash entry when there is more than one way to pay, and a
    /// transfer entry while an account exists.
    /// </summary>
    public ObservableCollection<AddPaymentOption> AddPaymentOptions { get; } = [];

    /// <summary>Whether the add control has anything to offer.</summary>
    public bool HasAddPaymentOptions => AddPaymentOptions.Count > 0;

    [RelayCommand]
    private void AddPayment(AddPaymentOption? option)
    {
        if (option is null)
        {
            return;
        }

        AddLine(option.IsTransfer ? PaymentLineMethod.Transfer : PaymentLineMethod.Cash);
    }

    /// <summary>Adds another cash payment.</summary>
    [RelayCommand]
    private void AddCashLine() => AddLine(PaymentLineMethod.Cash);


    public PaymentLine? AddLine(PaymentLineMethod method)
    {
        if (_baseCurrencyId is null)
        {
            return null;
        }

        // A transfer line is an account's, so the account is settled before the line is built;
        // with no account there is nothing to add.
        PaymentAccount? preset = null;

        if (method == PaymentLineMethod.Transfer)
        {
            preset = PickAccount();

            if (preset is null)
            {
                return null;
            }
        }

        Guid currencyId = preset?.CurrencyId ?? _baseCurrencyId.Value;
        var line = NewLine(currencyId);

        _busy = true;

        try
        {
            Lines.Add(line);

            if (preset is not null)
            {
                line.Method = PaymentLineMethod.Transfer;
                line.Account = preset;
                line.Amount = AmountFor(line, OutstandingBaseFor(line));
            }
            else
            {
                line.Amount = AmountFor(line, Remaining);
            }
        }
        finally
        {
            _busy = false;
        }

        Renumber();
        RefreshAccountOptions();
        RefreshCashless(line);
        AfterLineChanged(line);

        return line;
    }

    /// <summary>Removes a payment. The first one stays; an order always has somewhere to record money.</summary>
    internal void RemoveLine(PaymentLine line)
    {
        if (Lines.Count <= 1 || !Lines.Contains(line))
        {
            return;
        }

        line.PropertyChanged -= OnLinePropertyChanged;
        Lines.Remove(line);
        Renumber();

        RefreshAccountOptions();
        AfterLineChanged(null);
    }

    /// <summary>What every line adds up to, in the configured currency.</summary>
    public decimal PaidBase => Lines.Sum(l => l.BaseAmount);

    /// <summary>What is still owed. Never negative.</summary>
    public decimal Remaining => Math.Max(Total - PaidBase, 0m);

    /// <summary>What has been paid beyond the total. Never negative.</summary>
    public decimal Change => Math.Max(PaidBase - Total, 0m);

    /// <summary>
    /// The line whose amount is shown first, and whose currency the conversion is quoted in.
    /// Null before <see cref="Initialize"/>.
    /// </summary>
    public PaymentLine? ReferenceLine => Lines.FirstOrDefault();

    /// <summary>The reference line's currency code, or the configured one without a line.</summary>
    public string ReferenceCurrencyCode => ReferenceLine?.CurrencyCode ?? BaseCurrencyCode;

    /// <summary>Whether that line is in another currency at all; when it is not, there is no conversion to show.</summary>
    public bool IsReferenceForeign => ReferenceLine is { } reference && reference.CurrencyId != _baseCurrencyId;

    /// <summary><see cref="Total"/> in the reference currency, rounded up to two places.</summary>
    public decimal TotalInReference => ToCurrencyAmount(Total, ReferenceLine?.AppliedRate ?? 1m);

    /// <summary><see cref="Remaining"/> in the reference currency, rounded up to two places.</summary>
    public decimal RemainingInReference => ToCurrencyAmount(Remaining, ReferenceLine?.AppliedRate ?? 1m);

    /// <summary>The amount to pay, in the currency the customer is entering in.</summary>
    public string TotalInReferenceText =>
        string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_POS_Payment_ApproxIn"),
            TotalInReference.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
            ReferenceCurrencyCode);

    /// <summary>What is still owed, in the reference currency.</summary>
    public string RemainingInReferenceText =>
        string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_POS_Payment_RemainingIn"),
            RemainingInReference.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
            ReferenceCurrencyCode);

    /// <summary>Whether to show <see cref="RemainingInReferenceText"/> at all — needs both a foreign reference currency and something still owed.</summary>
    public bool ShowRemainingInReference => IsReferenceForeign && Remaining > 0;

    /// <summary>What has been entered, in plain text; empty when there is only one line.</summary>
    public string PaidBreakdown
    {
        get
        {
            var parts = Lines.Where(l => l.HasAmount).ToList();

            if (parts.Count < 2)
            {
                return string.Empty;
            }

            return string.Join("  +  ", parts.Select(l => l.IsBaseCurrency
                ? $"{l.Amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} {l.CurrencyCode}"
                : $"{l.Amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} {l.CurrencyCode} (≈ {l.BaseAmount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)} {BaseCurrencyCode})"));
        }
    }

    /// <summary>Whether the breakdown is worth showing.</summary>
    public bool HasBreakdown => PaidBreakdown.Length > 0;

    /// <summary>How many transfers are still owed a confirmation.</summary>
    public int PendingTransferCount => Lines.Count(l => l.IsPending);

    /// <summary>Whether there is anything to confirm at all.</summary>
    public bool HasPendingTransfers => PendingTransferCount > 0;

    /// <summary>The banner copy.</summary>
    public string PendingTransfersText =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, _loc.Get("Str_POS_Payment_PendingCount"), PendingTransferCount);

    /// <summary>The first problem with what has been entered, or empty.</summary>
    public string PaymentError => Lines.Select(l => l.Error).FirstOrDefault(e => e.Length > 0) ?? string.Empty;

    /// <summary>True when the order can be finished: nothing amiss and nothing still owed (unless underpayment is allowed).</summary>
    /// <summary>Whether any line holds an amount yet.</summary>
    public bool HasPayment => PaidBase > 0;

    public bool IsBalanced => PaymentError.Length == 0 && (_allowUnderpayment ? PaidBase > 0 : PaidBase >= Total);

    /// <summary>
    /// Resets the step and seeds it with a single cash line holding the whole total.
    /// </summary>
    /// <param name="total">What has to be paid, in base-currency terms.</param>
    /// <param name="currencies">All configured currencies; per-line choices.</param>
    /// <param name="ratesToBase">Every configured currency's rate to the base currency, keyed by <see cref="SyncableEntity.Id"/>.</param>
    /// <param name="paymentAccounts">
    /// Every configured account. Only active ones in a currency that takes transfers are offered.
    /// </param>
    /// <param name="allowUnderpayment">Whether the order may be finished with something still owed.</param>
    /// <param name="targetCurrency">
    /// Which currency the order is charged in, when that is not simply the first one tagged
    /// <see cref="Currency.IsBase"/>.
    /// </param>
    public void Initialize(
        decimal total,
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToBase,
        IReadOnlyList<PaymentAccount> paymentAccounts,
        bool allowUnderpayment = false,
        Currency? targetCurrency = null)
    {
        _allowUnderpayment = allowUnderpayment;
        Total = total;

        Currency? baseCurrency = targetCurrency
            ?? currencies.FirstOrDefault(c => c.IsBase)
            ?? (currencies.Count > 0 ? currencies[0] : null);

        _baseCurrencyId = baseCurrency?.Id;
        BaseCurrencyCode = baseCurrency?.Code ?? "CUP";
        _equivalentFormat = _loc.Get("Str_POS_Payment_Equivalent");

        _currencyCodes.Clear();
        _currencyLabels.Clear();
        _rates.Clear();
        CurrencyOptionList.Clear();

        // Each currency's rate, and every choice the composer offers. A currency with no rate of
        // its own is not offered.
        foreach (var currency in currencies.OrderBy(c => c.Order))
        {
            if (currency.Id != baseCurrency?.Id && !ratesToBase.ContainsKey(currency.Id)) continue;
            _currencyCodes[currency.Id] = currency.Code;
            _currencyLabels[currency.Id] = currency.Code + " (" + currency.Symbol + ")";
            _rates[currency.Id] = ratesToBase.GetValueOrDefault(currency.Id, 1);
            CurrencyOptionList.Add(new PaymentCurrencyOption(currency.Id, currency.Code, _currencyLabels[currency.Id]));
        }

        if (baseCurrency is not null)
        {
            _rates[baseCurrency.Id] = 1;
        }

        // Only active accounts in a currency that takes transfers, the default account first.
        Guid[] allowing = [.. currencies.Where(c => c.AllowsTransfer).Select(c => c.Id)];
        _accounts.Clear();
        _accounts.AddRange(paymentAccounts
            .Where(a => a.Active && allowing.Contains(a.CurrencyId) && _rates.ContainsKey(a.CurrencyId))
            .OrderByDescending(a => a.IsDefault));

        foreach (var existing in Lines)
        {
            existing.PropertyChanged -= OnLinePropertyChanged;
        }

        Lines.Clear();

        _busy = true;

        try
        {
            if (baseCurrency is not null)
            {
                PaymentLine line = NewLine(baseCurrency.Id);
                Lines.Add(line);

                line.Amount = total;
            }
        }
        finally
        {
            _busy = false;
        }

        Renumber();
        RefreshAccountOptions();
        OnPropertyChanged(nameof(HasCurrencyChoices));
        OnPropertyChanged(nameof(CanTransfer));
        AfterLineChanged(null);
    }

    /// <summary>Takes a new total on an open step; the absorber line takes up the difference.</summary>
    public void ApplyTotal(decimal total)
    {
        Total = total;
        AfterLineChanged(null);
    }

    /// <summary>Re-keys every line to fresh rates, leaving the amounts as they were entered.</summary>
    public void ApplyRates(IReadOnlyDictionary<Guid, decimal> ratesToBase)
    {
        foreach (var (currencyId, rate) in ratesToBase)
        {
            _rates[currencyId] = rate;
        }

        if (_baseCurrencyId is { } baseId)
        {
            _rates[baseId] = 1;
        }

        _busy = true;

        try
        {
            foreach (var line in Lines)
            {
                line.AppliedRate = _rates.GetValueOrDefault(line.CurrencyId, line.AppliedRate);
            }
        }
        finally
        {
            _busy = false;
        }

        AfterLineChanged(null, rebalance: false);
    }

    private PaymentLine NewLine(Guid currencyId)
    {
        var line = new PaymentLine(this, currencyId, _rates.GetValueOrDefault(currencyId, 1m));
        line.PropertyChanged += OnLinePropertyChanged;

        return line;
    }

    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_busy || sender is not PaymentLine line)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(PaymentLine.Method):
                ChangeMethod(line);
                break;

            case nameof(PaymentLine.IsConfirmed):
                // A confirmation changes neither the totals nor the QR codes, so only what the
                // banner counts needs telling.
                OnPropertyChanged(nameof(PendingTransferCount));
                OnPropertyChanged(nameof(HasPendingTransfers));
                OnPropertyChanged(nameof(PendingTransfersText));
                break;

            case nameof(PaymentLine.Amount):
                // A new figure reopens a confirmed transfer rather than leaving it sealed to the
                // old one.
                line.IsConfirmed = false;
                RefreshCashless(line);
                AfterLineChanged(line);
                break;

            // The reference is the field's binding; there is nothing to recompute from it.
        }
    }

    /// <summary>Switches a line between cash and transfer, carrying its value across.</summary>
    private void ChangeMethod(PaymentLine line)
    {
        PaymentLineMethod method = line.Method;

        _busy = true;

        try
        {
            if (method == PaymentLineMethod.Transfer)
            {
                PaymentAccount? account = PickAccount(line);

                if (account is null || _baseCurrencyId is null)
                {
                    // Nothing to transfer to: the line stays cash.
                    line.Method = PaymentLineMethod.Cash;
                    return;
                }

                decimal baseAmount = line.BaseAmount;
                line.Account = account;
                line.CurrencyId = account.CurrencyId;
                line.AppliedRate = _rates.GetValueOrDefault(account.CurrencyId, 1m);
                line.IsConfirmed = false;
                line.Amount = baseAmount > 0
                    ? Math.Round(Math.Min(baseAmount, CashlessRoomFor(line)) / line.AppliedRate, 2)
                    : AmountFor(line, OutstandingBaseFor(line));
            }
            else
            {
                decimal baseAmount = line.BaseAmount;
                line.Account = null;
                line.Reference = string.Empty;
                line.IsConfirmed = false;
                line.Qr = null;
                line.Error = string.Empty;
                line.CurrencyId = _baseCurrencyId ?? line.CurrencyId;
                line.AppliedRate = _rates.GetValueOrDefault(line.CurrencyId, 1m);
                line.Amount = ToCurrencyAmount(baseAmount, line.AppliedRate);
            }
        }
        finally
        {
            _busy = false;
        }

        RefreshAccountOptions();
        RefreshCashless(line);
        AfterLineChanged(line);
    }

    /// <summary>Moves a cash line to another currency, keeping its value in the configured one.</summary>
    internal void ChangeCurrency(PaymentLine line, Guid currencyId)
    {
        if (!line.IsCash || line.CurrencyId == currencyId)
        {
            return;
        }

        _busy = true;

        try
        {
            decimal baseAmount = line.BaseAmount;
            line.CurrencyId = currencyId;
            line.AppliedRate = _rates.GetValueOrDefault(currencyId, 1m);
            line.Amount = ToCurrencyAmount(baseAmount, line.AppliedRate);
        }
        finally
        {
            _busy = false;
        }

        AfterLineChanged(line);
    }

    /// <summary>Puts a transfer line on another account, in that account's currency.</summary>
    internal void ChooseAccount(PaymentLine line, PaymentAccountOption option)
    {
        if (!option.IsEnabled || !line.IsTransfer)
        {
            line.Raise(nameof(PaymentLine.SelectedAccountOption));
            return;
        }

        _busy = true;

        try
        {
            decimal baseAmount = line.BaseAmount;
            line.Account = option.Account;
            line.CurrencyId = option.Account.CurrencyId;
            line.AppliedRate = _rates.GetValueOrDefault(option.Account.CurrencyId, 1m);
            line.IsConfirmed = false;
            line.Amount = baseAmount > 0
                ? Math.Round(Math.Min(baseAmount, CashlessRoomFor(line)) / line.AppliedRate, 2)
                : AmountFor(line, OutstandingBaseFor(line));
        }
        finally
        {
            _busy = false;
        }

        RefreshAccountOptions();
        RefreshCashless(line);
        AfterLineChanged(line);
    }

    /// <summary>The line that takes what the others leave: the first cash line in the configured currency.</summary>
    public PaymentLine? Absorber => Lines.FirstOrDefault(l => l.IsCash && l.CurrencyId == _baseCurrencyId);

    /// <summary>
    /// Sets the <see cref="Absorber"/> to whatever the other lines leave of the total.
    /// </summary>
    /// <param name="changed">
    /// The line that just changed. When it is the absorber itself, its figure is the customer's
    /// and is left alone.
    /// </param>
    private void Rebalance(PaymentLine? changed)
    {
        PaymentLine? absorber = Absorber;

        if (absorber is null || ReferenceEquals(absorber, changed))
        {
            return;
        }

        decimal settled = Lines.Where(l => !ReferenceEquals(l, absorber)).Sum(l => l.BaseAmount);
        decimal share = ToCurrencyAmount(Math.Max(Total - settled, 0m), absorber.AppliedRate);

        if (absorber.Amount == share)
        {
            return;
        }

        bool wasBusy = _busy;
        _busy = true;

        try
        {
            absorber.Amount = share;
        }
        finally
        {
            _busy = wasBusy;
        }
    }

    /// <summary>What is left for <paramref name="line"/> to pay: the total, less every other line but the absorber.</summary>
    private decimal OutstandingBaseFor(PaymentLine line)
    {
        PaymentLine? absorber = Absorber;
        decimal others = Lines.Where(l => l != line && l != absorber).Sum(l => l.BaseAmount);

        return Math.Max(Total - others, 0m);
    }

    /// <summary>
    /// What a transfer line may take: the total, less every other transfer line.
    /// </summary>
    private decimal CashlessRoomFor(PaymentLine line)
    {
        decimal others = Lines.Where(l => l != line && l.IsTransfer).Sum(l => l.BaseAmount);

        return Math.Max(Total - others, 0m);
    }

    /// <summary>Expresses a base-currency figure as the line's own amount — the inverse of conversion.</summary>
    private static decimal AmountFor(PaymentLine line, decimal baseValue)
    {
        if (!line.IsTransfer)
        {
            return ToCurrencyAmount(baseValue, line.AppliedRate);
        }

        // A transfer rounds to the nearest centavo rather than up.
        return Math.Round(baseValue / (line.AppliedRate <= 0 ? 1m : line.AppliedRate), 2);
    }

    /// <summary>
    /// Converts a base-currency figure into a currency's own amount, rounding <i>up</i> to the
    /// centavo, so the figure never goes below what is owed.
    /// </summary>
    private static decimal ToCurrencyAmount(decimal baseAmount, decimal rate)
    {
        if (rate <= 0 || rate == 1m)
        {
            return baseAmount;
        }

        return Math.Ceiling(baseAmount / rate * 100m) / 100m;
    }

    /// <summary>The account a transfer on <paramref name="line"/> would take.</summary>
    internal PaymentAccount? AccountTransferWouldPick(PaymentLine line) => PickAccount(line);

    /// <summary>An account for a new transfer line, preferring one not yet used by another.</summary>
    private PaymentAccount? PickAccount(PaymentLine? except = null)
    {
        if (_accounts.Count == 0)
        {
            return null;
        }

        HashSet<Guid> used = Lines
            .Where(l => !ReferenceEquals(l, except) && l.Account is not null)
            .Select(l => l.Account!.Id)
            .ToHashSet();

        return _accounts.FirstOrDefault(a => !used.Contains(a.Id)) ?? _accounts[0];
    }

    /// <summary>
    /// Refreshes every line's account choices, since lines can come and go.
    /// </summary>
    /// <remarks>
    /// A line's own account stays choosable whatever the others did; two lines can share one,
    /// since each is confirmed on its own.
    /// </remarks>
    private void RefreshAccountOptions()
    {
        foreach (var line in Lines)
        {
            List<PaymentAccountOption> options = _accounts
                .Select(a => new PaymentAccountOption(a, a.Alias, true))
                .ToList();

            if (options.Count != line.AccountOptions.Count
                || !options.Zip(line.AccountOptions).All(p => p.First.Account.Id == p.Second.Account.Id && p.First.IsEnabled == p.Second.IsEnabled))
            {
                line.AccountOptions.Clear();

                foreach (var option in options)
                {
                    line.AccountOptions.Add(option);
                }

                line.Raise(nameof(PaymentLine.SelectedAccountOption));
            }
        }
    }

    /// <summary>Re-checks the transfers after one of them changed, and redraws the QR codes that need it.</summary>
    private void RefreshCashless(PaymentLine line)
    {
        if (!line.IsTransfer)
        {
            return;
        }

        foreach (var other in RefreshErrors().Where(l => !ReferenceEquals(l, line)))
        {
            RenderQr(other);
        }

        RenderQr(line);
    }

    /// <summary>Draws a transfer line's QR code, or clears it when there is nothing valid to pay.</summary>
    private void RenderQr(PaymentLine line)
    {
        line.Qr = line.IsTransfer && line.Account is not null && line.HasAmount && line.Error.Length == 0
            ? _qrCodeService.Render(
                _qrPayloadBuilders.For(line.Account.Kind)
                    .Build(new PaymentQrRequest(line.Account, line.Amount, line.CurrencyCode, QrReference)),
                240)
            : null;
    }

    /// <summary>Flags transfers that exceed the total; returns the lines whose error changed.</summary>
    private List<PaymentLine> RefreshErrors()
    {
        List<PaymentLine> transfers = Lines.Where(l => l.IsTransfer && l.HasAmount).ToList();

        string error = transfers.Sum(l => l.BaseAmount) > Total || transfers.Any(l => l.BaseAmount > Total)
            ? _loc.Get("Str_POS_Transfer_ExceedsTotal")
            : string.Empty;

        List<PaymentLine> changed = [];

        foreach (var line in Lines)
        {
            string lineError = line.IsTransfer && line.HasAmount ? error : string.Empty;

            if (line.Error != lineError)
            {
                line.Error = lineError;
                changed.Add(line);
            }
        }

        return changed;
    }

    private void AfterLineChanged(PaymentLine? changed, bool rebalance = true)
    {
        bool wasBusy = _busy;
        _busy = true;

        try
        {
            if (rebalance)
            {
                Rebalance(changed);
            }

            foreach (var line in RefreshErrors().Where(l => !ReferenceEquals(l, changed)))
            {
                RenderQr(line);
            }
        }
        finally
        {
            _busy = wasBusy;
        }

        foreach (var line in Lines)
        {
            line.CanRemove = Lines.Count > 1;
        }

        NotifyTotalsChanged();
    }

    private void Renumber()
    {
        string format = _loc.Get("Str_POS_Payment_Line");

        for (int i = 0; i < Lines.Count; i++)
        {
            Lines[i].Title = string.Format(System.Globalization.CultureInfo.CurrentCulture, format, i + 1);
        }
    }

    private void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(HasPayment));
        OnPropertyChanged(nameof(PaidBase));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(IsBalanced));
        OnPropertyChanged(nameof(HasPayment));
        OnPropertyChanged(nameof(PaymentError));
        OnPropertyChanged(nameof(ReferenceLine));
        OnPropertyChanged(nameof(ReferenceCurrencyCode));
        OnPropertyChanged(nameof(IsReferenceForeign));
        OnPropertyChanged(nameof(TotalInReference));
        OnPropertyChanged(nameof(RemainingInReference));
        OnPropertyChanged(nameof(TotalInReferenceText));
        OnPropertyChanged(nameof(RemainingInReferenceText));
        OnPropertyChanged(nameof(ShowRemainingInReference));
        OnPropertyChanged(nameof(PaidBreakdown));
        OnPropertyChanged(nameof(HasBreakdown));
        OnPropertyChanged(nameof(PendingTransferCount));
        OnPropertyChanged(nameof(HasPendingTransfers));
        OnPropertyChanged(nameof(PendingTransfersText));
        OnPropertyChanged(nameof(Absorber));
        RefreshAddOptions();
    }

    private void RefreshAddOptions()
    {
        bool showCash = CurrencyOptionList.Count > 1 || CanTransfer;
        bool showTransfer = CanTransfer;
        string cashLabel = _loc.Get(PaymentLine.LabelKey(PaymentLineMethod.Cash));
        string transferLabel = _loc.Get(PaymentLine.LabelKey(PaymentLineMethod.Transfer));

        List<AddPaymentOption> options = [];

        if (showCash)
        {
            options.Add(new AddPaymentOption(false, cashLabel));
        }

        if (showTransfer)
        {
            options.Add(new AddPaymentOption(true, transferLabel));
        }

        if (options.Count == AddPaymentOptions.Count
            && options.Zip(AddPaymentOptions).All(p => p.First.IsTransfer == p.Second.IsTransfer))
        {
            return;
        }

        AddPaymentOptions.Clear();

        foreach (var option in options)
        {
            AddPaymentOptions.Add(option);
        }

        OnPropertyChanged(nameof(HasAddPaymentOptions));
    }

    /// <summary>A line's value in the configured currency, with the rate it was taken at.</summary>
    internal string EquivalentTextOf(PaymentLine line)
    {
        if (_equivalentFormat.Length == 0)
        {
            return string.Empty;
        }

        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _equivalentFormat,
            line.BaseAmount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
            BaseCurrencyCode,
            line.CurrencyCode,
            line.AppliedRate.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>Whether a transfer has been confirmed, in words.</summary>
    internal string StatusTextOf(PaymentLine line) =>
        _loc.Get(line.IsConfirmed ? "Str_POS_Payment_StatusConfirmed" : "Str_POS_Payment_StatusPending");

    /// <summary>The heading over a transfer line, by the kind of its account.</summary>
    internal string SectionLabelOf(PaymentLine line) =>
        _loc.Get(line.Account?.Kind == PaymentAccountKind.Online
            ? "Str_PaymentAccounts_Kind_Online"
            : "Str_PaymentAccounts_Kind_Transfer");

    /// <summary>The account and amount printed under a transfer's QR code.</summary>
    internal string QrAccountLineOf(PaymentLine line)
    {
        if (line.Account is null)
        {
            return string.Empty;
        }

        return string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_POS_Transfer_QrAccountLine"),
            line.Account.Kind == PaymentAccountKind.Transfer ? line.Account.AccountNumber : line.Account.ProviderNumber,
            line.Amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
            line.CurrencyCode);
    }

    /// <summary>The entered payments, as the checkout records them.</summary>
    public IReadOnlyList<CheckoutPaymentLine> BuildLines(bool transferConfirmed = false)
    {
        return Lines
            .Where(l => l.HasAmount)
            .Select(l =>
            {
                if (l.IsTransfer && l.Account is { } account)
                {
                    bool online = account.Kind == PaymentAccountKind.Online;

                    return new CheckoutPaymentLine(
                        account.CurrencyId,
                        online ? PaymentMethod.Online : PaymentMethod.Transfer,
                        l.Amount,
                        l.AppliedRate,
                        account.Id,
                        transferConfirmed || l.IsConfirmed,
                        string.IsNullOrWhiteSpace(l.Reference) ? null : l.Reference.Trim(),
                        online ? QrReference : null);
                }

                return new CheckoutPaymentLine(l.CurrencyId, PaymentMethod.Cash, l.Amount, l.AppliedRate, null, true, null, null);
            })
            .ToList();
    }
}
