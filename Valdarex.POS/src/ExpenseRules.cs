/*
 * The checks an expense must pass before it is stored: a description, an amount above zero, a
 * category, and a date (the day, or the month for a monthly cover) that has already come. A
 * repeating expense's end may not fall before its start. A failed check throws
 * ExpenseRuleException with a code the screens turn into a message.
 */
using Valdarex.POS.Enums;

namespace Valdarex.POS;

/// <summary>Thrown when an expense breaks a rule; <see cref="Code"/> names the rule.</summary>
public sealed class ExpenseRuleException : InvalidOperationException
{
    public ExpenseRuleException(string code) : base(code) => Code = code;

    public string Code { get; }
}

public static class ExpenseRules
{
    public static void ValidateExpense(string description, decimal amount, Guid categoryId,
        ExpensePeriod period, DateOnly date, DateOnly today)
    {
        if (string.IsNullOrWhiteSpace(description))
            throw new ExpenseRuleException("expense_description_required");
        if (amount <= 0m)
            throw new ExpenseRuleException("expense_amount_not_positive");
        if (categoryId == Guid.Empty)
            throw new ExpenseRuleException("expense_category_required");
        if (Cover(period, date) > Cover(period, today))
            throw new ExpenseRuleException("expense_date_in_future");
    }

    /// <summary>Whether a repeat's end falls before its start, by month for a monthly cover.</summary>
    public static bool EndsBeforeStart(ExpensePeriod period, DateOnly start, DateOnly end)
        => Cover(period, end) < Cover(period, start);

    private static DateOnly Cover(ExpensePeriod period, DateOnly day)
        => period == ExpensePeriod.Month ? FixedExpenses.FirstOf(day) : day;
}
