using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Controls;

/// <summary>A currency row of the sale-price table: the operator types the deliberate price for it, or not at all.</summary>
public partial class SalePriceRow : ObservableObject
{
    /// <summary>The price in this row's currency.</summary>
    [ObservableProperty] private decimal _amount;

    /// <summary>
    /// True when this row carries the model's single reference amount. At most one row is fixed
    /// — fixed on the margin side means none are, and the margin enables. The active one unpins
    /// its alternative: a fixed row's fixed cross-rate/margin disables entry, so the pin and the
    /// margin are never both live.
    /// </summary>
    [ObservableProperty] private bool _isFixed;

    private bool _applyingSuggested;

    public SalePriceRow(Guid currencyId, string label)
    {
        CurrencyId = currencyId;
        CurrencyLabel = label;
    }

    /// <summary>The currency this row prices.</summary>
    public Guid CurrencyId { get; }
    /// <summary>The currency's display label.</summary>
    public string CurrencyLabel { get; }
    /// <summary>Fires when the operator types a price, never on suggested writes.</summary>
    public event Action<SalePriceRow>? Edited;
    /// <summary>Fires when the operator pins this row as the reference amount.</summary>
    public event Action<SalePriceRow>? Fixed;

    /// <summary>Writes a suggested amount without counting it as user entry.</summary>
    public void ApplySuggested(decimal value)
    {
        _applyingSuggested = true;
        try { Amount = value; } finally { _applyingSuggested = false; }
    }

    partial void OnAmountChanged(decimal value)
    {
        if (_applyingSuggested) return;
        Edited?.Invoke(this);
    }

    partial void OnIsFixedChanged(bool value)
    {
        if (value) Fixed?.Invoke(this);
    }
}
