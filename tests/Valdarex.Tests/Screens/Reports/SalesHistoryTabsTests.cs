/*
 * Drives the sales history's shift, transfer and expense tabs over a shop from
 * ReportShop.OpenAsync, whose open shift the first test expects to hold one sale of 300 collected.
 * Screens are built through PosForms over the same host. Each Fill callback is registered before
 * the command that opens that dialog type, and the callback fills in and answers the dialog.
 * Confirmations are queued as typed input with _host.Types, and printed output is read back from
 * _host.Shown. Repository reads check that each change was actually stored, not just shown on
 * screen.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Tests.Screens.Pos;
using Valdarex.Tests.Screens.Stock;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Expenses;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.Ui.Core.Views.Shifts;
using Xunit;

namespace Valdarex.Tests.Screens.Reports;

/// <summary>
/// The sales history's other tabs over a day of trade: the shifts and a shift's details, the
/// transfer payments ledger and the expenses.
/// </summary>
public sealed class SalesHistoryTabsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own host,
    /// disposed after the test through Dispose.
    /// </summary>
    private readonly StockScreensHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The null-forgiving operator assumes the shop has an open shift for shop.Org. If it has none,
    /// the first use of the result fails with a NullReferenceException.
    /// </summary>
    private async Task<Shift> OpenShiftAsync(ReportShop shop) => (await _host.Get<ICurrentRegister>().GetOpenShiftAsync(shop.Org))!;

    [Fact]
    public async Task The_shift_history_lists_the_open_shift_and_its_details_cancel_a_withdrawal()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var shift = await OpenShiftAsync(shop);
        var cup = (await _host.Get<ICurrencyRepository>().GetBaseAsync(shop.Org))!;
        var cash = _host.Get<ICashWithdrawalService>();
        // Withdraws 100 in the base currency at rate 1 before the history is built, so the shift's
        // details already include the withdrawal when the dialog opens.
        await cash.RegisterAsync(shift.Id, cup.Id, 100m, 1m, "banco", _host.Get<ISessionService>().UserId);
        var forms = PosForms.Over(_host);
        // The history screen is built over these forms, so the details dialog that
        // ViewShiftCommand opens is answered by the callback registered below.
        var history = PosForms.Screen<ReportsViewModel>(_host, forms);
        await history.InitializeAsync();

        var row = history.ShiftHistory.Single();
        // One row for the shift, holding its single sale and the 300 collected.
        Assert.Equal((shift.Id, 1, 300m, "Ana"), (row.ShiftId, row.SalesCount, row.Collected, row.CashierName));

        var inDrawer = new List<string>();
        // The callback reads the base currency's cash line before and after cancelling. The
        // amounts are checked only after ViewShiftCommand returns, so both reads must happen while
        // that command handles the dialog.
        forms.Fill<ShiftDetailsDialogViewModel>(async details =>
        {
            // Contains on the currency code picks the row whose label mentions the base currency.
            // Single fails if no row, or more than one, mentions it.
            inDrawer.Add(details.Rows.Single(r => r.CurrencyLabel.Contains(cup.Code)).CashCollectedFormatted);
            Assert.True(details.Withdrawals.Single().CanCancel);
            await details.Withdrawals.Single().CancelWithdrawalCommand.ExecuteAsync(null);
            // An empty error message shows the cancellation was accepted. The second read then
            // shows whether the dialog refreshed its cash line.
            Assert.Equal(string.Empty, details.ErrorMessage);
            inDrawer.Add(details.Rows.Single(r => r.CurrencyLabel.Contains(cup.Code)).CashCollectedFormatted);
        });
        await history.ViewShiftCommand.ExecuteAsync(row);

        // The 300 taken less the 100 withdrawn, then the whole 300 once the withdrawal is cancelled.
        Assert.Equal([200m, 300m], inDrawer.Select(t => decimal.Parse(t, System.Globalization.CultureInfo.CurrentCulture)));
        // A separate scope reads back from the repositories, so the cancellation is checked as
        // stored: CancelledAt is set and the full 300 is available again.
        using var read = _host.Services.CreateScope();
        Assert.NotNull((await read.ServiceProvider.GetRequiredService<ICashWithdrawalRepository>().GetByShiftAsync(shift.Id)).Single().CancelledAt);
        Assert.Equal(300m, await read.ServiceProvider.GetRequiredService<ICashWithdrawalService>().AvailableAsync(shift.Id, cup.Id));
    }

    [Fact]
    public async Task The_transfers_ledger_lists_transfer_payments_only_and_filters_the_pending_ones()
    {
        var shop = await ReportShop.OpenAsync(_host);
        var shift = await OpenShiftAsync(shop);
        var cup = (await _host.Get<ICurrencyRepository>().GetBaseAsync(shop.Org))!;
        // Two transfer sales in the open shift: 100 confirmed and 80 left with a null ConfirmedAt.
        // All transfers therefore total 180, and the pending ones total 80.
        foreach (var (amount, confirmed) in new[] { (100m, true), (80m, false) })
            await _host.Get<ISaleService>().CreateAsync(new Sale
            {
                OrganizationId = shop.Org, CreatedByUserId = _host.Get<ISessionService>().UserId, CurrencyId = cup.Id,
                AppliedExchangeRate = 1, Total = amount, RegisteredInShiftId = shift.Id,
                Items = [new SaleItem { Description = "Encargo", Quantity = 1, UnitPrice = amount, Subtotal = amount }],
                Payments = [new SalePayment
                {
                    // The shop's own 300 sale does not appear in the 180 total asserted below.
                    // That is how the test shows the ledger keeps only Transfer payments.
                    OrganizationId = shop.Org, ShiftId = shift.Id, Method = PaymentMethod.Transfer, Amount = amount, CurrencyId = cup.Id,
                    AppliedRate = 1m, Reference = "T-" + amount, ConfirmedAt = confirmed ? DateTime.UtcNow : null,
                }],
            });
        var ledger = PosForms.Screen<TransferPaymentsViewModel>(_host, PosForms.Over(_host));

        await ledger.InitializeAsync();
        // Order sorts false before true, so the check holds whatever order the ledger lists its
        // rows in.
        Assert.Equal([false, true], ledger.Rows.Select(r => r.IsPending).Order());
        Assert.Contains("180", ledger.TotalText);

        // Setting SelectedState is followed by an explicit ReloadAsync before the rows are read.
        ledger.SelectedState = ledger.StateChoices.Single(c => c.Value == TransferStateFilter.Pending);
        await ledger.ReloadAsync();
        Assert.True(ledger.Rows.Single().IsPending);
        Assert.Contains("80", ledger.TotalText);
        // "80" is a substring of "180", so only this DoesNotContain check rules out the unfiltered
        // total.
        Assert.DoesNotContain("180", ledger.TotalText);
    }

    /// <summary>
    /// Opens the report shop, saves an expense category, then builds and loads the expenses screen
    /// over fresh forms. The category is saved before InitializeAsync, so the screen loads it.
    /// </summary>
    private async Task<(ReportShop Shop, PosForms Forms, ExpensesViewModel Expenses)> ExpensesAsync()
    {
        var shop = await ReportShop.OpenAsync(_host);
        await _host.Get<IExpenseCategoryRepository>().SaveAsync(new ExpenseCategory { OrganizationId = shop.Org, Name = "Servicios" });
        var forms = PosForms.Over(_host);
        var expenses = PosForms.Screen<ExpensesViewModel>(_host, forms);
        await expenses.InitializeAsync();
        return (shop, forms, expenses);
    }

    [Fact]
    public async Task An_expense_added_edited_printed_and_deleted_on_the_expenses_tab()
    {
        var (_, forms, expenses) = await ExpensesAsync();

        // The dialog is filled and confirmed inside the callback. The command that opens it runs
        // on the next line.
        forms.Fill<ExpenseDialogViewModel>(form =>
        {
            form.Description = "Luz";
            form.Amount = 40m;
            form.ConfirmCommand.Execute(null);
        });
        await expenses.AddExpenseCommand.ExecuteAsync(null);
        var added = expenses.Expenses.Single();
        // The new expense's in-period amount and the screen total both equal the 40 entered.
        Assert.Equal(("Luz", 40m, 40m), (added.Description, added.InPeriod, expenses.Total));

        forms.Fill<ExpenseDialogViewModel>(form =>
        {
            form.Description = "Luz y agua";
            form.Amount = 55m;
            form.ConfirmCommand.Execute(null);
        });
        // Editing opens the same dialog type, so a second Fill is registered for it first.
        await expenses.EditExpenseCommand.ExecuteAsync(added);
        Assert.Equal(string.Empty, expenses.ErrorMessage);
        // Reads the edit back by the expense's Source id to confirm it was stored, not only shown.
        var stored = (await _host.Get<IExpenseRepository>().GetByIdAsync(added.Source.Id))!;
        Assert.Equal(("Luz y agua", 55m), (stored.Description, stored.Amount));

        // PrintCommand runs synchronously, and its text lands in _host.Shown.
        expenses.PrintCommand.Execute(null);
        Assert.Contains("Luz y agua", _host.Shown.ToString());

        // Queues "y" as the answer to the confirmation that the delete asks for.
        _host.Types("y");
        await expenses.DeleteExpenseCommand.ExecuteAsync(expenses.Expenses.Single());
        Assert.Empty(expenses.Expenses);
        // With the only expense gone, the total returns to 0.
        Assert.Equal(0m, expenses.Total);
    }

    [Fact]
    public async Task A_monthly_fixed_expense_from_last_month_is_registered_for_this_month_and_then_stops_repeating()
    {
        var (_, forms, expenses) = await ExpensesAsync();
        // The first day of the current month by LocalDay.Today. Registered fixed expenses are
        // expected to be dated on this day.
        var thisMonth = new DateOnly(LocalDay.Today.Year, LocalDay.Today.Month, 1);

        // A monthly expense for last month, marked to repeat, is what makes CanRegisterFixed true
        // for this month.
        forms.Fill<ExpenseDialogViewModel>(form =>
        {
            form.Description = "Alquiler";
            form.Amount = 500m;
            form.SelectedCover = form.Covers.Single(c => c.Period == ExpensePeriod.Month);
            form.Month.Set(thisMonth.AddMonths(-1));
            form.Repeats = true;
            form.ConfirmCommand.Execute(null);
        });
        await expenses.AddExpenseCommand.ExecuteAsync(null);
        Assert.True(expenses.CanRegisterFixed);

        forms.Fill<RegisterFixedExpensesDialogViewModel>(form =>
        {
            // The dialog offers one line, for the repeating expense. Its amount is changed from
            // 500 to 520 to show that the registered amount can differ from the original.
            form.Lines.Single().Amount = 520m;
            form.ConfirmCommand.Execute(null);
        });
        await expenses.RegisterFixedCommand.ExecuteAsync(null);

        Assert.False(expenses.CanRegisterFixed);
        var registered = expenses.Expenses.Single();
        // Single shows that only this month's entry is listed. It is dated the first of the month,
        // carries 520 and can still be stopped.
        Assert.Equal((thisMonth, 520m, true), (registered.Source.Date, registered.Source.Amount, registered.CanStop));

        // Queues "y" to confirm stopping the repetition.
        _host.Types("y");
        await expenses.StopRepeatingCommand.ExecuteAsync(registered);
        // After stopping, the entry can no longer be stopped, and nothing is left to register for
        // this month.
        Assert.False(expenses.Expenses.Single().CanStop);
        Assert.False(expenses.CanRegisterFixed);
    }
}
