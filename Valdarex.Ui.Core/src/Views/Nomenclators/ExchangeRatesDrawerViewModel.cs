/*
 * Loads each non-base currency's current rate into an editable row, lets users who can edit change
 * the rates, and on confirm stores a new rate record and an audit entry for every rate that
 * changed. InitializeAsync has to run first: it fills Rows and takes a text snapshot of the
 * inputs, and HasUnsavedChanges compares the live inputs against that snapshot. Confirm parses
 * every non-blank input before it writes anything, so one bad value stops the whole save. It
 * raises RequestClose(true) only after all writes finish, while Cancel and read-only confirms
 * close with false.
 */
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Views.Nomenclators;

/// <summary>
/// Drawer to set the exchange rate of every foreign currency: one unit of the
/// currency trades at <c>Rate</c> units of the base one.
/// </summary>
public partial class ExchangeRatesDrawerViewModel : ObservableObject, IDialogViewModel
{
    private readonly ICurrencyRepository _currencyRepo;
    private readonly IExchangeRateRepository _exchangeRateRepo;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _errorMessage;

    /// <summary>True for users with the finance.manage permission; without it the drawer
    /// shows the rates in read-only mode.</summary>
    public bool CanEdit { get; }

    /// <inheritdoc/>
    public bool IsReadOnly => !CanEdit;

    /// <summary>Code of the base currency.</summary>
    [ObservableProperty]
    private string _baseCurrencyCode;

    /// <summary>
    /// Stays null until InitializeAsync has built the rows, so HasUnsavedChanges reports false
    /// before loading and when no base currency is found.
    /// </summary>
    private string? _snapshot;

    public ObservableCollection<ExchangeRateRowViewModel> Rows { get; }
    public event Action<bool> RequestClose;

    public ExchangeRatesDrawerViewModel(
        ICurrencyRepository currencyRepo,
        IExchangeRateRepository exchangeRateRepo,
        ISessionService session,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _currencyRepo = currencyRepo;
        _exchangeRateRepo = exchangeRateRepo;
        _session = session;
        _auditLogger = auditLogger;
        _loc = loc;
        _errorMessage = string.Empty;
        // Fallback code shown before InitializeAsync runs and when no currency is marked as base.
        _baseCurrencyCode = "CUP";
        // The permission is read once here, so CanEdit and IsReadOnly do not follow later session
        // changes.
        CanEdit = _session.Can("finance.manage");
        Rows = new ObservableCollection<ExchangeRateRowViewModel>();
    }

    public async Task InitializeAsync()
    {
        ErrorMessage = string.Empty;
        var orgId = _session.OrganizationId;
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        BaseCurrencyCode = baseCurrency?.Code ?? "CUP";

        Rows.Clear();
        // Without a base currency the rows stay empty and no snapshot is taken here.
        if (baseCurrency is null)
            return;

        foreach (var c in currencies.Where(c => !c.IsBase))
        {
            // One lookup per foreign currency, awaited in turn; a null result gives a row with an
            // empty input and the "no rate" text.
            var current = await _exchangeRateRepo.GetCurrentAsync(orgId, c.Id, baseCurrency.Id);
            Rows.Add(new ExchangeRateRowViewModel(c, current?.Rate, current?.CreatedAt, BaseCurrencyCode, _loc));
        }
        _snapshot = CurrentSnapshot();
    }

    /// <summary>
    /// For example, currency ids 3 and 5 with inputs "1.5" and "" give "3=1.5;5=". Raw text is
    /// compared, so "1.50" against a stored "1.5" counts as a change even though Confirm would skip
    /// saving that equal value.
    /// </summary>
    private string CurrentSnapshot() =>
        string.Join(';', Rows.Select(r => $"{r.Currency.Id}={r.RateInput}"));

    public bool HasUnsavedChanges => CanEdit && _snapshot is not null && _snapshot != CurrentSnapshot();

    [RelayCommand]
    private async Task Confirm()
    {
        ErrorMessage = string.Empty;
        if (!CanEdit)
        {
            RequestClose?.Invoke(false);
            return;
        }

        // This validation pass runs ahead of any repository write, so a failure leaves every
        // stored rate as it was.
        var parsed = new List<(ExchangeRateRowViewModel Row, decimal Rate)>();
        foreach (var row in Rows)
        {
            // A blank input leaves that currency alone: nothing is written and its existing rate
            // is not cleared.
            if (string.IsNullOrWhiteSpace(row.RateInput))
                continue;
            // Zero and negative rates are rejected. The first invalid row sets the error and
            // returns, so the drawer stays open with nothing saved.
            if (!DecimalInput.TryParse(row.RateInput, out var rate) || rate <= 0)
            {
                ErrorMessage = _loc.Get("Str_Rates_InvalidRate");
                return;
            }
            parsed.Add((row, rate));
        }

        var orgId = _session.OrganizationId;
        // The currencies are reloaded to get the base currency id at confirm time instead of
        // reusing the one found in InitializeAsync.
        var currencies = await _currencyRepo.GetAllAsync(orgId);
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        // Returns without closing the drawer and without setting an error message.
        if (baseCurrency is null)
            return;

        foreach (var (row, rate) in parsed)
        {
            var current = await _exchangeRateRepo.GetCurrentAsync(orgId, row.Currency.Id, baseCurrency.Id);
            // An equal rate is skipped with no record and no audit entry; for example, current 120
            // and input "120" write nothing.
            if (current is not null && current.Rate == rate)
                continue;
            // New row each time: preserves the rate history.
            var rateRow = new ExchangeRate
            {
                OrganizationId = orgId,
                CurrencyId = row.Currency.Id,
                BaseCurrencyId = baseCurrency.Id,
                Rate = rate,
            };
            await _exchangeRateRepo.SaveAsync(rateRow);
            // Logged after SaveAsync, and the entity id is read from rateRow at that point.
            await _auditLogger.LogAsync(
                "exchange_rate.updated",
                AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_ExchangeRateUpdated"),
                    row.Currency.Code, rate),
                entityType: nameof(ExchangeRate),
                entityId: rateRow.Id);
        }

        // Closes with true even when every input was blank or unchanged.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}

/// <summary>
/// One editable row of the exchange rate: foreign currency, its current rate
/// (empty if never set) and the rate to use.
/// </summary>
public partial class ExchangeRateRowViewModel : ObservableObject
{
    public Currency Currency { get; }

    [ObservableProperty]
    private string _rateInput;

    public string CurrentRateText { get; }

    public ExchangeRateRowViewModel(Currency currency, decimal? currentRate, DateTime? since,
        string baseCurrencyCode, ILocalizationService loc)
    {
        Currency = currency;
        // Prefilled with the current rate in the current culture, or blank when no rate exists.
        _rateInput = currentRate?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        // A non-null rate relies on since also having a value. The rate is shown with up to four
        // decimals, so 120.5 renders as "120.5" followed by the base code and the local date.
        CurrentRateText = currentRate is null
            ? loc.Get("Str_Rates_NoRate")
            : $"{loc.Get("Str_Rates_CurrentPrefix")}{currentRate.Value:0.####} {baseCurrencyCode} · {LocalDay.ToLocal(since!.Value):dd/MM/yy}";
    }
}
