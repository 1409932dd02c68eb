/*
 * Checks that UpdateAsync changes only an expense's description, category and amount. A future
 * date, a zero amount or a blank description throws ExpenseRuleException and leaves stored data
 * unchanged, and an unknown id throws InvalidOperationException.
 */
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Xunit;

namespace Valdarex.Tests.POS;

public class ExpenseServiceTests
{
    private static readonly DateOnly Today = new(2026, 5, 20);

    private static (ExpenseService Service, IExpenseRepository Repo, PosFakes Db) Build()
    {
        var db = new PosFakes();
        // The clock delegate returns the fixed Today, so "future" is judged against that day; the
        // second dependency is passed as null!.
        return (new ExpenseService(db, null!, () => Today), db, db);
    }

    [Fact]
    public async Task An_edited_expense_reads_back_with_its_new_description_category_and_amount_and_keeps_the_rest()
    {
        var (service, repo, _) = Build();
        var currency = Guid.NewGuid();
        var created = await service.CreateAsync(new Expense
        {
            CategoryId = Guid.NewGuid(), Description = "luz", Amount = 40m, CurrencyId = currency,
            AppliedRate = 1m, Date = new DateOnly(2026, 5, 1), Period = ExpensePeriod.Month,
        });
        var category = Guid.NewGuid();

        await service.UpdateAsync(created.Id, "luz y agua", category, 55.5m);

        // Read through the repository interface.
        var read = await repo.GetByIdAsync(created.Id);
        Assert.NotNull(read);
        Assert.Equal(("luz y agua", category, 55.5m), (read.Description, read.CategoryId, read.Amount));
        Assert.Equal((currency, new DateOnly(2026, 5, 1), ExpensePeriod.Month), (read.CurrencyId, read.Date, read.Period));
    }

    [Fact]
    public async Task An_expense_that_breaks_a_rule_is_neither_stored_nor_edited()
    {
        var (service, repo, db) = Build();
        var stored = await service.CreateAsync(new Expense
        {
            CategoryId = Guid.NewGuid(), Description = "renta", Amount = 300m, AppliedRate = 1m, Date = Today, Period = ExpensePeriod.Day,
        });

        // Any date after Today is refused with the code expense_date_in_future.
        var future = await Assert.ThrowsAsync<ExpenseRuleException>(() => service.CreateAsync(new Expense
        {
            CategoryId = Guid.NewGuid(), Description = "junio", Amount = 1m, AppliedRate = 1m, Date = new DateOnly(2026, 6, 1), Period = ExpensePeriod.Month,
        }));
        Assert.Equal("expense_date_in_future", future.Code);
        // An amount of zero is refused.
        await Assert.ThrowsAsync<ExpenseRuleException>(() => service.UpdateAsync(stored.Id, "renta", stored.CategoryId, 0m));
        // A description of only whitespace is refused.
        await Assert.ThrowsAsync<ExpenseRuleException>(() => service.UpdateAsync(stored.Id, " ", stored.CategoryId, 10m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateAsync(Guid.NewGuid(), "x", stored.CategoryId, 10m));

        // The repository hands back the stored instance, so unchanged fields show that the failed
        // updates wrote nothing to it before throwing.
        Assert.Equal(("renta", 300m), (stored.Description, stored.Amount));
        // Only the first, valid expense was stored.
        Assert.Same(stored, Assert.Single(db.Expenses));
        Assert.Same(stored, await repo.GetByIdAsync(stored.Id));
    }
}
