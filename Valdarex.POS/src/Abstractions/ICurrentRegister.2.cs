using Valdarex.POS.Entities;

namespace Valdarex.POS.Abstractions;

/// <summary>The register this device is using, and the open shift on it.</summary>
public interface ICurrentRegister
{
    /// <summary>The assigned register, or null when none is assigned or the assigned one was deleted.</summary>
    Task<CashRegister?> GetAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>The open shift on the current register, or null when there is none.</summary>
    Task<Shift?> GetOpenShiftAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>The registers the user may take when starting shift - free ones plus owner-granted.</summary>
    Task<IReadOnlyList<CashRegister>> GetChoicesAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>The free-choice register, seeding one on a fresh install; null when the organization already has registers.</summary>
    Task<CashRegister?> GetFreeChoiceAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>Pin the assignment to the given register; effective from the next shift.</summary>
    void Assign(Guid registerId);
}
