namespace Valdarex.POS.Enums;

/// <summary>Which shape an expense's recurrence repeats on.</summary>
public enum ExpensePeriod
{
    /// <summary>Repeats every day.</summary>
    Day,

    /// <summary>Repeats every month.</summary>
    Month,
}
