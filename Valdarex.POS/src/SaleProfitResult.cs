namespace Valdarex.POS;

/// <summary>
/// How much a set of sales was worth and what it would have cost to stock,
/// with the lines that could not be counted set aside rather than included
/// at a price nobody determined.
/// </summary>
public sealed record SaleProfitResult(
    decimal Revenue,
    decimal Cost,
    int LinesCounted,
    int LinesLeftOut)
{
    /// <summary>The revenue less what it cost to stock.</summary>
    public decimal Profit => Revenue - Cost;

    /// <summary>The share of the revenue that was profit, or <c>null</c> when there was none.</summary>
    public decimal? Margin => Revenue > 0 ? Profit / Revenue : null;

    /// <summary>Whether anything was counted at all.</summary>
    public bool HasData => LinesCounted > 0;
}
