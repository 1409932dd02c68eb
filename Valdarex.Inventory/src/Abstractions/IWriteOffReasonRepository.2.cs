namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Entities;

/// <summary>
/// Persistence contract for the synced, per-organization <see cref="WriteOffReason"/> catalog.
/// </summary>
public interface IWriteOffReasonRepository
{
    Task<WriteOffReason?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>The organization's non-deleted reasons.</summary>
    Task<IReadOnlyList<WriteOffReason>> GetAllAsync(
        Guid organizationId, CancellationToken ct = default);

    /// <summary>The organization's reasons including tombstones — for sync reconcile.</summary>
    Task<IReadOnlyList<WriteOffReason>> GetAllIncludingDeletedAsync(
        Guid organizationId, CancellationToken ct = default);

    /// <summary>Insert-or-update the reason.</summary>
    Task SaveAsync(WriteOffReason reason, CancellationToken ct = default);
}
