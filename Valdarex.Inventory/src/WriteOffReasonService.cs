/*
 * Manages an organization's write-off reasons: adding, renaming, switching active on or off, and
 * soft deleting them. Every change to an existing reason first goes through LoadEditableAsync,
 * which refuses unknown ids and system reasons. Adding and renaming both trim the name and check
 * it against every reason the repository returns for the organization before saving. Failures are
 * raised as StockWriteOffException.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

public class WriteOffReasonService
{
    private readonly IWriteOffReasonRepository _reasons;

    public WriteOffReasonService(IWriteOffReasonRepository reasons)
    {
        _reasons = reasons;
    }

    public async Task<WriteOffReason> AddAsync(Guid organizationId, string name, CancellationToken ct = default)
    {
        name = RequireName(name);
        // A null exceptId means every existing reason counts, so "theft" is refused when "Theft"
        // already exists.
        await EnsureUniqueAsync(organizationId, name, null, ct);

        var reason = new WriteOffReason { OrganizationId = organizationId, Name = name };
        await _reasons.SaveAsync(reason, ct);
        return reason;
    }

    public async Task RenameAsync(Guid id, string name, CancellationToken ct = default)
    {
        var reason = await LoadEditableAsync(id, ct);
        name = RequireName(name);
        // Passing the reason's own id leaves it out of the check, so renaming "Theft" to "THEFT"
        // succeeds because the only match is the reason itself.
        await EnsureUniqueAsync(reason.OrganizationId, name, id, ct);

        reason.Name = name;
        reason.UpdatedAt = DateTime.UtcNow;
        await _reasons.SaveAsync(reason, ct);
    }

    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        var reason = await LoadEditableAsync(id, ct);
        // Switching a reason off keeps it stored; WriteOffAsync then refuses it.
        reason.Active = active;
        reason.UpdatedAt = DateTime.UtcNow;
        await _reasons.SaveAsync(reason, ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var reason = await LoadEditableAsync(id, ct);
        // The reason is saved with DeletedAt set rather than removed, so the record stays in the
        // repository.
        reason.DeletedAt = DateTime.UtcNow;
        reason.UpdatedAt = DateTime.UtcNow;
        await _reasons.SaveAsync(reason, ct);
    }

    /// <summary>
    /// The system's own reasons are not editable at all.
    /// </summary>
    private async Task<WriteOffReason> LoadEditableAsync(Guid id, CancellationToken ct)
    {
        var reason = await _reasons.GetByIdAsync(id, ct);
        if (reason == null)
        {
            throw new StockWriteOffException("Unknown reason.");
        }

        if (reason.IsSystem)
        {
            throw new StockWriteOffException("A system reason cannot be changed.");
        }

        return reason;
    }

    /// <summary>
    /// The trimmed name is returned, so "  Theft " is both checked and stored as "Theft"; null,
    /// empty or whitespace-only names throw.
    /// </summary>
    private static string RequireName(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? throw new StockWriteOffException("A reason needs a name.")
            : name.Trim();

    private async Task EnsureUniqueAsync(Guid organizationId, string name, Guid? exceptId, CancellationToken ct)
    {
        var existing = await _reasons.GetAllAsync(organizationId, ct);
        if (existing.Any(r => r.Id != exceptId
                              && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new StockWriteOffException("There is already a reason with that name.");
        }
    }
}
