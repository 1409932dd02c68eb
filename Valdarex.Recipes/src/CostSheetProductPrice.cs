using Valdarex.Recipes.Entities;

namespace Valdarex.Recipes;

/// <summary>What publishing a sheet does to its product's catalog price in the base currency.</summary>
public enum SheetPriceStep
{
    /// <summary>The sheet gives no price: the catalog is left alone.</summary>
    None,
    /// <summary>The catalog already holds this price.</summary>
    Unchanged,
    /// <summary>The product has no price yet: it takes the sheet's.</summary>
    Set,
    /// <summary>The product has another price: replacing it is asked first.</summary>
    NeedsConfirmation
}

/// <summary>The price a published sheet offers its product, and the step that offer takes.</summary>
public static class CostSheetProductPrice
{
    /// <summary>The sheet's suggested price rounded to cents, or null when it gives none.</summary>
    public static decimal? Of(CostSheet sheet) =>
        sheet.SuggestedPrice is { } price && price > 0m ? Math.Round(price, 2) : null;

    public static SheetPriceStep StepFor(decimal price, decimal? current) =>
        price <= 0m ? SheetPriceStep.None
        : current is not { } existing || existing <= 0m ? SheetPriceStep.Set
        : existing == price ? SheetPriceStep.Unchanged
        : SheetPriceStep.NeedsConfirmation;
}
