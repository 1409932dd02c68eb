using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Catalog.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using Currency = Valdarex.Catalog.Entities.Currency;

// ReSharper disable once CheckNamespace
namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// The sale-price block the item form embeds — the catalog, markets module, the POS doc grid editor,
/// and the standalone items menu all carry the same per-market ladder, paid reference, margin pair,
/// below-paid warning, and costing footer.
/// </summary>
public sealed partial class SalePriceSectionViewModel : ObservableObject
{
    private Guid? _baseId;
    private bool _derivingMargin, _loadingFixed;
    private int _programmatic; // depth of programmatic binding writes
    private decimal _paidBase;

    /// <summary>The current rows, base currency first.</summary>
    public ObservableCollection<SalePriceRow> SalePrices { get; } = new();

    /// <summary>True when the margin is the reference figure, false when an editable per-market price is.</summary>
    [ObservableProperty] private bool _isMarginFixed = true;

    /// <summary>The margin percent.</summary>
    [ObservableProperty] private decimal _margin;

    /// <summary>False while the margin sits disabled, waiting for a usable cost.</summary>
    [ObservableProperty] private bool _canUseMargin = true;

    /// <summary>Why the margin is disabled; empty while it is usable.</summary>
    [ObservableProperty] private string _marginHint = string.Empty;

    /// <summary>The item's notes, shown to the sale as a hint.</summary>
    [ObservableProperty] private string _notes = string.Empty;

    /// <summary>The costing footer's cost line.</summary>
    [ObservableProperty] private string _costText = string.Empty;

    /// <summary>The paid-cost reference line; empty hides it.</summary>
    [ObservableProperty] private string _paidReferenceText = string.Empty;

    /// <summary>True once the operator edits a figure, so a host reacting to item-driven swap-in never overrides their own input.</summary>
    public bool HasUserEdited { get; private set; }
    /// <summary>The base currency's id, known once the rows are built.</summary>
    public Guid? BaseCurrencyId => _baseId;
    /// <summary>True when the paid-cost reference line has text.</summary>
    public bool HasPaidReference => PaidReferenceText.Length > 0;

    partial void OnPaidReferenceTextChanged(string value) => OnPropertyChanged(nameof(HasPaidReference));

    /// <summary>The below-paid warning; empty clears it.</summary>
    [ObservableProperty] private string _belowPaidWarning = string.Empty;
    /// <summary>True when the below-paid warning has text.</summary>
    public bool HasBelowPaidWarning => BelowPaidWarning.Length > 0;

    partial void OnBelowPaidWarningChanged(string value) => OnPropertyChanged(nameof(HasBelowPaidWarning));

    private string _belowPaidFormat = string.Empty;
    private string _paidLabel = string.Empty;

    /// <summary>
    /// Arms the below-paid warning with the paid figure and the adjustment line's format.
    /// </summary>
    public void SetPaidCost(decimal paidBase, string paidLabel, string belowPaidFormat)
    {
        _paidBase = paidBase;
        _paidLabel = paidLabel;
        _belowPaidFormat = belowPaidFormat;
        UpdateBelowPaidWarning();
    }

    /// <summary>
    /// Shows the below-paid warning when the non-zero base-currency amount sits under the paid
    /// figure, which would sell the item below its cost.
    /// </summary>
    private void UpdateBelowPaidWarning()
    {
        var belowPaid = SalePrices.FirstOrDefault(r => r.CurrencyId == _baseId)?.Amount ?? 0;
        BelowPaidWarning = _paidBase > 0 && belowPaid > 0 && belowPaid < _paidBase
            ? string.Format(CultureInfo.CurrentCulture, _belowPaidFormat, _paidLabel)
            : string.Empty;
    }

    /// <summary>
    /// The services the price form reaches for across the cross-rate table and the costing;
    /// supplied through <see cref="Configure"/>.
    /// </summary>
    private SalePriceSectionHost _host = new()
    {
        LandedUnitCostAsync = () => Task.FromResult(0m),
        CostCurrencyId = () => null,
        ConvertPriceAsync = (amount, _, _) => Task.FromResult(amount),
        PriceFromMarginAsync = (_, _) => Task.FromResult<decimal?>(null),
        MarginFromPrice = (_, _) => null,
    };

    /// <summary>Binds the services the price form reaches for across the cross-rate table and the costing.</summary>
    public void Configure(SalePriceSectionHost host) => _host = host;

    /// <summary>
    /// Runs the write as a programmatic binding update, so the derivation triggers invoked
    /// throughout do not mark the form dirty — hosts use this across their own programmatic
    /// write scopes.
    /// </summary>
    public void Programmatic(Action write)
    {
        _programmatic++;
        try { write(); }
        finally { _programmatic--; }
    }

    /// <summary>Clears the edited flag once the figures match the persisted item.</summary>
    public void ResetEdited() => HasUserEdited = false;

    /// <summary>Rebuilds the sale-price rows — one per active currency, base first — and wires the driver logic.</summary>
    public void Rebuild(IEnumerable<Currency> currencies)
    {
        SalePrices.Clear();
        var active = currencies.ToList();
        _baseId = active.FirstOrDefault(c => c.IsBase)?.Id;
        foreach (var c in active)
        {
            var row = new SalePriceRow(c.Id,
                string.IsNullOrEmpty(c.Symbol) || c.Symbol == c.Code ? c.Code : $"{c.Code} ({c.Symbol})");
            row.Edited += typed =>
            {
                if (_programmatic == 0) HasUserEdited = true;
                // Typing into a row makes it the reference and re-suggests the rest —
                // applied writes bypass Edited, so no feedback loop.
                if (typed.IsFixed)
                    _ = ApplyTypedPriceAsync(typed);
                else
                    typed.IsFixed = true; // -> Fixed fires once -> suggest the rest
            };
            row.Fixed += OnRowFixed;
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SalePriceRow.Amount)) UpdateBelowPaidWarning();
            };
            SalePrices.Add(row);
        }
    }

    /// <summary>
    /// Restores whichever multi-currency row the host persisted when no row came back marked fixed.
    /// </summary>
    public void RestoreFixed(Guid? currencyId)
    {
        var row = currencyId is null ? null : SalePrices.FirstOrDefault(r => r.CurrencyId == currencyId);
        _loadingFixed = true;
        try
        {
            if (row is null) IsMarginFixed = true;
            else row.IsFixed = true;
        }
        finally { _loadingFixed = false; }
    }

    /// <summary>
    /// Sets the margin without running the table-following derivation, for a margin the host
    /// recovers itself from the price it fixed.
    /// </summary>
    public void SetDerivedMargin(decimal value)
    {
        _derivingMargin = true;
        try { Margin = value; }
        finally { _derivingMargin = false; }
    }

    /// <summary>
    /// An opaque key over the persisted state — a host watching for a change tells it apart
    /// (margin when no row takes the price, else the reference row's currency and amount).
    /// </summary>
    public string StateKey
    {
        get
        {
            var fixedRow = FixedRow;
            return fixedRow is not null
                ? $"{fixedRow.CurrencyId}={fixedRow.Amount}"
                : $"margin={Margin}";
        }
    }
}
