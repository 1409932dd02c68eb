namespace Valdarex.Recipes.ValueObjects;

/// <summary>
/// A monthly total for one expense category, already expressed in the base
/// currency. Normalising currencies is the Finance providers' job — by the
/// time a figure reaches the recipe module it is a single-currency number.
/// </summary>
public sealed record MonthlyExpenseAmount(
    Guid CategoryId,
    string CategoryName,
    DateOnly Month,
    decimal AmountInBase);

/// <summary>
/// The two monthly series a cost sheet is computed from. This is the seam that
/// keeps the figure source swappable: Phase 1 fills it from Finance +
/// Inventory, and Phase 2 fills it from uploaded sale transactions, without the
/// calculation changing — this type already carries the
/// expense-category dimension.
///
/// Both series may already be restricted to an individual costed product's
/// ingredient categories and direct sales; that narrowing is a provider
/// concern, not a calculation one.
/// </summary>
public sealed record CostSheetSourceData(
    IReadOnlyList<MonthlyExpenseAmount> Expenses,
    IReadOnlyList<MonthlySalesFigure> Sales)
{
    public static CostSheetSourceData Empty { get; } = new(
        Array.Empty<MonthlyExpenseAmount>(),
        Array.Empty<MonthlySalesFigure>());
}
