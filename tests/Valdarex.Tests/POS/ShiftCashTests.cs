/*
 * Builds one busy shift through SaleService and CashWithdrawalService. It then checks the cash
 * that ShiftService.CloseAsync expects for each currency and the cash that CashWithdrawalService
 * lets leave the drawer. Every test starts from BusyShiftAsync, and all services share the world's
 * PosFakes, so rows written by one service are read by the others.
 */
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.POS.Services;
using Xunit;

namespace Valdarex.Tests.POS;

public class ShiftCashTests
{
    /// <summary>
    /// The same PosFakes fills all four repository arguments.
    /// </summary>
    private static CashWithdrawalService WithdrawalsOver(PosWorld w) => new(w.Db, w.Db, w.Db, w.Db);

    /// <summary>
    /// Opening 100: a counter sale keeps 40 cash (50 paid, 10 change), an order paid elsewhere
    /// brings 20, an expense takes 10, withdrawals take 30 (a cancelled one of 5 does not count),
    /// a deposit brings 15, and a cancelled sale's cash is left out.
    /// </summary>
    private static async Task<PosWorld> BusyShiftAsync()
    {
        var w = new PosWorld();
        var product = Guid.NewGuid();
        w.Receive(product, 10m);
        var service = w.Sales();

        var sale = w.NewSale(100m, product, 1m);
        w.Pay(sale, PaymentMethod.Cash, 60m, w.Base, 1m);
        // 60 + 50 paid on a total of 100 gives 10 change, so 100 stays in the drawer.
        w.Pay(sale, PaymentMethod.Cash, 50m, w.Base, 1m);
        await service.CreateAsync(sale);
        // A Pending order paid in full counts as an order payment; this is the 20 later seen in
        // TotalOrderPayments.
        var order = w.NewSale(20m, product, 1m, fulfilment: SaleFulfilment.Pending);
        w.Pay(order, PaymentMethod.Cash, 20m, w.Base, 1m);
        await service.CreateAsync(order);
        var cancelled = w.NewSale(7m, product, 1m);
        w.Pay(cancelled, PaymentMethod.Cash, 7m, w.Base, 1m);
        await service.CreateAsync(cancelled);
        // Cancelling keeps this sale's 7 out of the expected cash.
        await service.CancelAsync(cancelled.Id, w.User, "void");

        // The expense is written straight into the list, with no service involved.
        w.Db.Expenses.Add(new Expense { OrganizationId = w.Org, ShiftId = w.Shift.Id, CurrencyId = w.Base, Amount = 10m, AppliedRate = 1m, Description = "hielo" });
        var withdrawals = WithdrawalsOver(w);
        await withdrawals.RegisterAsync(w.Shift.Id, w.Base, 30m, 1m, "bank", w.User);
        var mistaken = await withdrawals.RegisterAsync(w.Shift.Id, w.Base, 5m, 1m, "typo", w.User);
        // Cancelling the 5 leaves it out of every total.
        await withdrawals.CancelAsync(mistaken.Id);
        await withdrawals.RegisterAsync(w.Shift.Id, w.Base, 15m, 1m, "float", w.User, deposit: true);
        return w;
    }

    [Fact]
    public async Task Closing_a_shift_expects_the_opening_plus_kept_cash_less_expenses_and_withdrawals()
    {
        var w = await BusyShiftAsync();
        var shifts = new ShiftService(w.Db, w.Db, w.Db, w.Db);

        var closed = await shifts.CloseAsync(w.Shift.Id,
            [new ShiftCashCount { CurrencyId = w.Base, ActualAmount = 130m }, new ShiftCashCount { CurrencyId = w.Usd, ActualAmount = 10m }]);

        // 100 + 100 kept (60 + 50 paid less 10 change) + 20 - 10 - 30 + 15 = 195 expected.
        var counted = closed.CashCounts.Single(c => c.CurrencyId == w.Base);
        Assert.Equal(100m, counted.TotalSales);
        Assert.Equal(20m, counted.TotalOrderPayments);
        // Counting 130 against the 195 expected gives a difference of −65.
        Assert.Equal(130m - 195m, counted.Difference);
        // The second currency had 10 at opening and no movement, so counting 10 leaves no
        // difference.
        Assert.Equal(0m, closed.CashCounts.Single(c => c.CurrencyId == w.Usd).Difference);
        Assert.Equal(ShiftStatus.Closed, closed.Status);
        // A shift that is already closed cannot be closed again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => shifts.CloseAsync(w.Shift.Id, []));
    }

    [Fact]
    public async Task A_withdrawal_beyond_the_cash_in_the_drawer_is_refused_and_a_deposit_is_not()
    {
        var w = await BusyShiftAsync();
        var withdrawals = WithdrawalsOver(w);
        // Available base cash equals the 195 the close would expect.
        Assert.Equal(195m, await withdrawals.AvailableAsync(w.Shift.Id, w.Base));
        Assert.Equal(10m, await withdrawals.AvailableAsync(w.Shift.Id, w.Usd));
        var before = w.Db.Withdrawals.Count;

        // 10.01 exceeds the 10 available by one cent, and the refusal adds no row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => withdrawals.RegisterAsync(w.Shift.Id, w.Usd, 10.01m, 30m, "too much", w.User));
        Assert.Equal(before, w.Db.Withdrawals.Count);

        await withdrawals.RegisterAsync(w.Shift.Id, w.Usd, 50m, 30m, "change float", w.User, deposit: true);
        // The 50 deposit lifts the available 10 to 60, which this withdrawal takes to zero; a
        // withdrawal's signed amount is negative.
        var taken = await withdrawals.RegisterAsync(w.Shift.Id, w.Usd, 60m, 30m, "supplier", w.User);
        Assert.Equal(0m, await withdrawals.AvailableAsync(w.Shift.Id, w.Usd));
        Assert.Equal(-60m, taken.SignedAmount);
        // RegisterAsync takes no organization, yet the withdrawal carries the world's
        // organization.
        Assert.Equal(w.Org, taken.OrganizationId);
    }

    [Fact]
    public async Task A_closed_shift_takes_no_withdrawal_and_none_of_its_withdrawals_can_be_cancelled()
    {
        var w = await BusyShiftAsync();
        var withdrawals = WithdrawalsOver(w);
        // The first withdrawal that is not cancelled is the 30 one.
        var kept = w.Db.Withdrawals.First(x => x.CancelledAt is null);
        // Closing with no counts at all still closes the shift.
        await new ShiftService(w.Db, w.Db, w.Db, w.Db).CloseAsync(w.Shift.Id, []);

        await Assert.ThrowsAsync<InvalidOperationException>(() => withdrawals.RegisterAsync(w.Shift.Id, w.Base, 1m, 1m, "late", w.User));
        await Assert.ThrowsAsync<InvalidOperationException>(() => withdrawals.CancelAsync(kept.Id));
        // The refused cancellation leaves CancelledAt null.
        Assert.Null(kept.CancelledAt);
    }
}
