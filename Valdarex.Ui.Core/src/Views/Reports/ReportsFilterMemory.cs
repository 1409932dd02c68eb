using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// App-wide, in-memory memory of the report filters a user last applied, so that
/// leaving a report and coming back through the Reports hub's launcher pre-fills the
/// range / shift picker instead of re-defaulting. This deliberately lives only as
/// long as the signed-in session: <see cref="SessionService"/> clears it when the
/// session ends. It is not persisted, and a remembered snapshot is only handed back
/// to the user it was recorded for.
///
/// Two independent snapshots, one per report shape: <see cref="Snapshot"/> holds the
/// range + shift + onlyPending filters, while <see cref="ProductSalesSnapshot"/> adds
/// the cashier / category filters proper to the per-product sales drill-down — kept
/// apart so neither report's filters leak into the other.
/// </summary>
public sealed class ReportsFilterMemory
{
    private readonly object _gate = new();
    private Snapshot? _snapshot;
    private ProductSalesSnapshot? _products;

    public ReportsFilterMemory(SessionService? session = null)
    {
        // Leaving the session is logout.
        if (session != null) session.SessionEnded += Forget;
    }

    /// <summary>The remembered filters for <paramref name="userId"/>, or null.</summary>
    public Snapshot? Recall(Guid userId)
    {
        lock (_gate)
            return _snapshot is { } s && s.UserId == userId ? s : null;
    }

    public void Remember(Snapshot snapshot)
    {
        lock (_gate) _snapshot = snapshot;
    }

    /// <summary>The remembered product-sales filters for <paramref name="userId"/>, or null.</summary>
    public ProductSalesSnapshot? RecallProducts(Guid userId)
    {
        lock (_gate)
            return _products is { } s && s.UserId == userId ? s : null;
    }

    public void RememberProducts(ProductSalesSnapshot snapshot)
    {
        lock (_gate) _products = snapshot;
    }

    public void Forget()
    {
        lock (_gate) { _snapshot = null; _products = null; }
    }

    /// <summary>The shared report filters owned by one user for the current session.</summary>
    public sealed record Snapshot(
        Guid UserId,
        DateTime DateFrom,
        DateTime DateTo,
        Guid? ShiftId,
        bool OnlyPending);

    /// <summary>The sales-by-product filters owned by one user for the current session.</summary>
    public sealed record ProductSalesSnapshot(
        Guid UserId,
        DateTime DateFrom,
        DateTime DateTo,
        Guid? ShiftId,
        Guid? CashierId,
        Guid? CategoryId,
        bool ByCategory);
}
