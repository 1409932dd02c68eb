namespace Valdarex.Catalog;

/// <summary>
/// What the product grid does with products whose stock is 0 or below — pure rules and
/// Setting (de)serialization; no DbContext, no framework.
/// </summary>
public static class PosStockPolicy
{
    public const string SettingGroup = "app";
    public const string SettingName = "pos_out_of_stock";

    public const OutOfStockMode Default = OutOfStockMode.Show;

    public static OutOfStockMode Parse(string? payload) => payload?.ToLowerInvariant() switch
    {
        "sell" => OutOfStockMode.Sell,
        "show" => OutOfStockMode.Show,
        "hide" => OutOfStockMode.Hide,
        _ => OutOfStockMode.Show
    };

    public static string Serialize(OutOfStockMode mode) => mode switch
    {
        OutOfStockMode.Sell => "sell",
        OutOfStockMode.Hide => "hide",
        _ => "show"
    };

    /// <summary>Stock at or below zero means out of stock. Null never counts.</summary>
    public static bool IsOutOfStock(decimal? stock) => stock <= 0;

    /// <summary>Whether the grid shows the product: only Hide removes out-of-stock ones.</summary>
    public static bool IsVisible(decimal? stock, OutOfStockMode mode) =>
        mode != OutOfStockMode.Hide || !IsOutOfStock(stock);

    /// <summary>Whether the product can be sold at all: only Sell allows out-of-stock ones.</summary>
    public static bool IsSellable(decimal? stock, OutOfStockMode mode) =>
        mode == OutOfStockMode.Sell || !IsOutOfStock(stock);

    /// <summary>
    /// Units that can still be sold, given stock and what the pending sale already holds,
    /// never below zero. Null = unlimited: a Sell policy, or a stock that isn't known.
    /// </summary>
    public static decimal? RemainingSellable(decimal? stock, OutOfStockMode mode, decimal alreadyInCart) =>
        mode != OutOfStockMode.Sell && stock is { } s
            ? Math.Max(0, s - alreadyInCart)
            : null;

    /// <summary>
    /// Whether one more item of <paramref name="unitsPerItem"/> units fits beside the units
    /// the pending sale already takes. Unknown stock and a Sell policy never block.
    /// </summary>
    public static bool CanAddOne(decimal? unitsOnHand, OutOfStockMode mode, decimal takenByCart, decimal unitsPerItem) =>
        RemainingSellable(unitsOnHand, mode, takenByCart) is not { } left || left >= unitsPerItem;
}

public enum OutOfStockMode
{
    Sell = 0,
    Show = 1,
    Hide = 2
}
