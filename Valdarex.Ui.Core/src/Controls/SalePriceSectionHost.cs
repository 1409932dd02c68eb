using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Controls;

/// <summary>
/// The cross-rate and costing services the price form reaches through its host, handed over as delegates.
/// </summary>
public sealed class SalePriceSectionHost
{
    /// <summary>Per-unit landed cost of the item entered so far, with no cached cost to fall back on.</summary>
    public required Func<Task<decimal>> LandedUnitCostAsync { get; init; }

    /// <summary>The cost currency — the entered purchase currency, else the vendor's purchases-document currency.</summary>
    public required Func<Guid?> CostCurrencyId { get; init; }

    /// <summary>Converts an amount between two currencies through the base.</summary>
    public required Func<decimal, Guid, Guid, Task<decimal>> ConvertPriceAsync { get; init; }

    /// <summary>Prices a unit cost in the cost currency at a margin; null when no usable rate exists.</summary>
    public required Func<decimal, decimal, Task<decimal?>> PriceFromMarginAsync { get; init; }

    /// <summary>Recovers the margin a priced unit cost implies; null when the price or cost is unusable.</summary>
    public required Func<decimal, decimal, decimal?> MarginFromPrice { get; init; }

    /// <summary>The customer-facing step suggested sale prices round down to — 0.01 when unset.</summary>
    public decimal RoundingStep { get; init; }

    /// <summary>True when the cost currency has no market of its own — the cost arrived as the purchases currency.</summary>
    public bool CostIsConvertedFromForeign { get; init; }
}
