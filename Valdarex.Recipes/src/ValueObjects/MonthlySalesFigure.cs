namespace Valdarex.Recipes.ValueObjects;

/// <summary>
/// A monthly count of costed-product units sold.
/// </summary>
public sealed record MonthlySalesFigure(DateOnly Month, decimal CostedProductsUnits);
