/*
 * Works out which months of repeating expense series are still owed and turns a chosen month into
 * expense rows. It keeps no state of its own and works only through the three repositories.
 * RegisterMonthAsync calls GetPendingAsync to learn what is owed, builds one row per accepted line
 * converted to the base currency, and writes them in one batch. Only after that does it close the
 * series the user stopped. NeedsStopChoiceAsync reports whether deleting a row hits a repeating
 * series head that still has other rows, which is the case DeleteAsync settles with its stopSeries
 * flag.
 */
namespace Valdarex.POS;

using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;

/// <summary>
/// Application service behind the fixed-expenses workflow. It composes the
/// generic <see cref="RecurrenceRule"/> engine with the expense rows: a series
/// month maps to an id from <see cref="FixedExpenses.OccurrenceId"/>.
/// </summary>
public class FixedExpenseService : IFixedExpenseService
{
    private readonly IExpenseRepository expenses;
    private readonly ICurrencyRepository currencies;
    private readonly IExchangeRateRepository rates;

    public FixedExpenseService(
        IExpenseRepository expenses,
        ICurrencyRepository currencies,
        IExchangeRateRepository rates)
    {
        this.expenses = expenses;
        this.currencies = currencies;
        this.rates = rates;
    }

    public async Task<IReadOnlyList<PendingFixedMonth>> GetPendingAsync(
        Guid organizationId, DateOnly today, CancellationToken ct = default)
    {
        // No state is stored: the pending months are recomputed every visit.
        IReadOnlyList<Expense> all = await expenses.GetSeriesRowsAsync(organizationId, ct);
        return FixedExpenses.Pending(all, today);
    }

    public async Task<int> RegisterMonthAsync(
        Guid organizationId, DateOnly month, IReadOnlyList<FixedMonthLine> lines,
        DateOnly today, CancellationToken ct = default)
    {
        // Any day is moved to the first of its month, so the 17th and the 2nd select the same
        // month, and the check below lets any day of the current month through.
        month = FixedExpenses.FirstOf(month);

        // A month the user has not reached yet cannot be settled.
        if (month > FixedExpenses.FirstOf(today))
        {
            throw new ExpenseRuleException("expense_date_in_future");
        }

        // Only what is still pending becomes rows.
        IReadOnlyList<PendingFixedMonth> pending = await GetPendingAsync(organizationId, today, ct);
        // A month missing from the pending list, whether already settled or never owed, creates
        // nothing and returns 0 before any currency lookup.
        PendingFixedMonth? owed = pending.FirstOrDefault(p => p.Month == month);
        if (owed is null)
        {
            return 0;
        }

        Currency? baseCurrency = await currencies.GetBaseAsync(organizationId, ct);
        List<Expense> toCreate = [];
        // Keyed by series id, so several stop lines for one series close its head only once;
        // TryAdd keeps the first head found.
        Dictionary<Guid, Expense> stopRows = new();

        // Lines that stop repeating close their series head and get no
        // occurrence for this month.
        foreach (FixedMonthLine line in lines.Where(l => l.StopRepeating))
        {
            Expense? row = owed.Lines.FirstOrDefault(l => l.Head.FixedSeriesId == line.SeriesId)?.Head;
            if (row is not null)
            {
                stopRows.TryAdd(line.SeriesId, row);
            }
        }

        foreach (FixedMonthLine line in lines)
        {
            // A series being stopped gets no row this month from any of its lines, not only from
            // the flagged one; for example, two lines of series S with one flagged create nothing
            // for S.
            if (line.StopRepeating || stopRows.ContainsKey(line.SeriesId))
            {
                continue;
            }

            PendingFixedLine? pendingLine = owed.Lines
                .FirstOrDefault(l => l.Head.FixedSeriesId == line.SeriesId && l.Date == line.Date);
            // Lines that match no pending line by series and date are ignored, not rejected.
            if (pendingLine is null)
            {
                continue;
            }

            Expense head = pendingLine.Head;

            // The amount is converted at the current rate. Skipped months are
            // not validated and carry the series amount.
            if (!line.Skip)
            {
                // Validation may throw, and rows are written only after the loop, so one failing
                // line leaves nothing stored for the whole call.
                ExpenseRules.ValidateExpense(
                    head.Description, line.Amount, head.CategoryId, head.Period, pendingLine.Date, today);
            }

            decimal rate = 1m;
            if (baseCurrency is not null && head.CurrencyId != baseCurrency.Id)
            {
                // The rate is looked up per line and stays 1 when there is no base currency, the
                // currencies match, or no current rate is on record.
                rate = (await rates.GetCurrentAsync(
                    organizationId, head.CurrencyId, baseCurrency.Id, ct))?.Rate ?? 1m;
            }

            RecurrenceRule rule = RecurrenceRule.Parse(head.Recurrence);
            // A skipped month still becomes a row that holds the series amount and is marked
            // deleted at once, while a paid month stores the amount the user entered.
            toCreate.Add(new Expense
            {
                Id = FixedExpenses.OccurrenceId(line.SeriesId, rule.OccurrenceKey(pendingLine.Date, head.Period)),
                OrganizationId = organizationId,
                ShiftId = null,
                CategoryId = head.CategoryId,
                Description = head.Description,
                Amount = line.Skip ? head.Amount : line.Amount,
                CurrencyId = head.CurrencyId,
                AppliedRate = rate,
                Date = pendingLine.Date,
                Period = head.Period,
                IsFixed = true,
                FixedUntil = head.FixedUntil,
                Recurrence = head.Recurrence,
                FixedSeriesId = line.SeriesId,
                DeletedAt = line.Skip ? DateTime.UtcNow : null,
            });
        }

        // The occurrences are written before the series rows close.
        int created = toCreate.Count == 0 ? 0 : await expenses.AddMissingAsync(toCreate, ct);

        // Each stopped head is saved with IsFixed cleared, and these updates are not counted in
        // the value returned below.
        foreach (Expense row in stopRows.Values)
        {
            row.IsFixed = false;
            row.UpdatedAt = DateTime.UtcNow;
            await expenses.SaveAsync(row, ct);
        }

        return created;
    }

    public async Task<bool> NeedsStopChoiceAsync(Guid expenseId, CancellationToken ct = default)
    {
        Expense? row = await expenses.GetByIdAsync(expenseId, ct);
        if (row?.FixedSeriesId is not { } seriesId)
        {
            return false;
        }

        List<Expense> series = (await expenses.GetSeriesRowsAsync(row.OrganizationId, ct))
            .Where(r => r.FixedSeriesId == seriesId)
            .ToList();
        Expense? head = FixedExpenses.Heads(series).FirstOrDefault();
        // True only when the row is the first head of its series, still repeating, and the series
        // has more rows than that head; a lone head needs no choice because DeleteAsync stops it
        // anyway.
        return head is not null && head.Id == row.Id && head.IsFixed && series.Count > 1;
    }

    public async Task DeleteAsync(Guid expenseId, bool stopSeries, CancellationToken ct = default)
    {
        Expense? row = await expenses.GetByIdAsync(expenseId, ct);
        if (row is null)
        {
            return;
        }

        if (row.FixedSeriesId is { } seriesId)
        {
            List<Expense> series = (await expenses.GetSeriesRowsAsync(row.OrganizationId, ct))
                .Where(r => r.FixedSeriesId == seriesId)
                .ToList();
            Expense? head = FixedExpenses.Heads(series).FirstOrDefault();
            bool deletingSeries = head is not null && head.Id == row.Id;

            // Deleting the series head stops the series when the user chose so
            // or when nothing else is left in it.
            if (deletingSeries && head!.IsFixed && (stopSeries || series.Count <= 1))
            {
                head.IsFixed = false;
                head.UpdatedAt = DateTime.UtcNow;
            }
        }

        await expenses.DeleteAsync(expenseId, ct);
    }

    public async Task StopRepeatingAsync(Guid expenseId, CancellationToken ct = default)
    {
        // Unlike DeleteAsync, a missing row is an error here, while a row outside any series is
        // left alone.
        Expense row = await expenses.GetByIdAsync(expenseId, ct)
            ?? throw new InvalidOperationException($"Expense {expenseId} not found.");
        if (row.FixedSeriesId is not { } seriesId)
        {
            return;
        }

        IReadOnlyList<Expense> series = await expenses.GetSeriesRowsAsync(row.OrganizationId, ct);
        // Heads come from every series of the organization and are then matched by series id, so a
        // head that is already stopped returns without a write.
        Expense? head = FixedExpenses.Heads(series).FirstOrDefault(h => h.FixedSeriesId == seriesId);
        if (head is null || !head.IsFixed)
        {
            return;
        }

        head.IsFixed = false;
        head.UpdatedAt = DateTime.UtcNow;
        await expenses.SaveAsync(head, ct);
    }
}
