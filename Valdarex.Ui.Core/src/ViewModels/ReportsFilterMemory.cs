/*
 * Holds one remembered report filter and one remembered products-sold filter, each stamped with
 * the day it was stored. Remember and RememberProducts overwrite their slot and stamp it. Recall
 * and RecallProducts hand a slot back only to the same user on the same day. Forget, also wired to
 * the session's end, clears both, and every access goes through one lock.
 */
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.ViewModels;

/// <summary>
/// What the reports screens remember between visits: the period and who sold whose, per
/// user. Both reports read the same filter, as one way of seeing the same activity, so
/// they share one memory — the workspace builds a fresh report page on every navigation,
/// and without it the range snapped back to “this month” every time you looked.
/// </summary>
/// <remarks>
/// It remembers only while moving around the workspace. Signing in opens on “Today”,
/// and so does every new day: a filter left over from last week is the stale state that
/// makes apps feel unreliable, and what a picked range means depends on which day you
/// open it.
/// </remarks>
public sealed class ReportsFilterMemory
{
    /// <summary>
    /// There is one slot per report kind, and storing a new filter replaces the previous one
    /// whoever owned it. Only the last user to remember a filter can get one back.
    /// </summary>
    private Snapshot? _snapshot;
    private ProductSalesSnapshot? _products;
    /// <summary>
    /// Each day stamp belongs to its own slot, so remembering one filter does not refresh the
    /// other's day.
    /// </summary>
    private DateTime _snapshotDay;
    private DateTime _productsDay;

    // Navigation builds and disposes pages on the UI thread, but nothing stops a caller
    // from arriving elsewhere.
    private readonly object _gate = new();

    /// <param name="session">Optional so an app without one still gets a working memory.</param>
    public ReportsFilterMemory(SessionService? session = null)
    {
        // Forget runs whenever the session raises SessionEnded. Without a session, the filters are
        // cleared only by calling Forget directly.
        if (session is not null) session.SessionEnded += Forget;
    }

    /// <summary>
    /// The remembered filter when <paramref name="userId"/> opened it today; null
    /// otherwise. Nothing of one person's filter is ever shown to another.
    /// </summary>
    public Snapshot? Recall(Guid userId)
    {
        lock (_gate)
        {
            // All three checks must pass. A snapshot stored yesterday returns null today even for
            // the same user, yet stays in the slot until it is overwritten or forgotten. Example:
            // user A remembers a filter, then user B recalls and gets null while A still gets the
            // snapshot.
            return _snapshot is { UserId: var who } s
                   && who == userId
                   && _snapshotDay == LocalDay.Today
                ? s
                : null;
        }
    }

    public void Remember(Snapshot snapshot)
    {
        lock (_gate)
        {
            _snapshot = snapshot;
            // The day is stamped when the filter is stored, not taken from the snapshot's dates. A
            // range covering last week that was stored today is still recalled today.
            _snapshotDay = LocalDay.Today;
        }
    }

    /// <summary>
    /// The same memory, for “products sold” — what you count when selling backwards
    /// from stock: the same person, shop and day, that one's own criteria.
    /// </summary>
    public ProductSalesSnapshot? RecallProducts(Guid userId)
    {
        lock (_gate)
        {
            // The same three checks as Recall, run against the products slot and its own day
            // stamp.
            return _products is { UserId: var who } s
                   && who == userId
                   && _productsDay == LocalDay.Today
                ? s
                : null;
        }
    }

    public void RememberProducts(ProductSalesSnapshot snapshot)
    {
        lock (_gate)
        {
            _products = snapshot;
            _productsDay = LocalDay.Today;
        }
    }

    /// <summary>Drops both filters — on sign-out, and so the next person to sit down does not inherit the last one's.</summary>
    public void Forget()
    {
        lock (_gate)
        {
            // The day stamps are left as they are. With both slots null, both recalls return null
            // whatever the day.
            _snapshot = null;
            _products = null;
        }
    }

    /// <param name="CategoryId">“Sold” (units leaving) keeps its drill-down, which the
    /// other two never had.</param>
    /// <param name="ProductId">Products sold analyses one product, so it must remember
    /// its pick — the same screen-swap that would otherwise reset the date range.</param>
    public sealed record Snapshot(
        Guid UserId,
        DateTime DateFrom,
        DateTime DateTo,
        Guid? ShiftId,
        bool OnlyPending,
        Guid? CategoryId = null,
        Guid? ProductId = null);

    /// <param name="ByCategory">Products sold has two views of the same data — by
    /// product and by category — and the toggle is as much a filter as sold by: one
    /// keeps the other, the way the tabs inside a catalogue editor do.</param>
    public sealed record ProductSalesSnapshot(
        Guid UserId,
        DateTime DateFrom,
        DateTime DateTo,
        Guid? ShiftId,
        Guid? CashierId,
        Guid? CategoryId,
        bool ByCategory);
}
