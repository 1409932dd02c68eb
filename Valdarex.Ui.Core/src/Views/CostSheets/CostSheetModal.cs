using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>Opcija reda za padajuću listu (<c>OfficialRow?</c> + oznaka).</summary>
public sealed record ExpenseRowOption(OfficialRow? Row, string Label);

/// <summary>
/// Snapshot sistemskih vrijednosti primijenjenih unutar modal operacije.
/// </summary>
public sealed record LineSystemValues(
    decimal? UnitPrice = null,
    decimal? MonthlyAmount = null,
    decimal? MonthlySalary = null,
    decimal? MonthlyHours = null,
    Guid? CurrencyId = null);
