namespace Valdarex.Recipes;

/// <summary>An expense category's monthly average over a costing period, in the base currency.</summary>
public sealed record ExpenseAverage(Guid CategoryId, string CategoryName, decimal MonthlyAverage);
