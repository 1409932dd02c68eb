/*
 * Manages an organization's write-off reasons: adding, renaming, switching active on or off, and
 * deleting, each saved through SaveAsync. Renaming, activation changes and deletion first go
 * through LoadEditableAsync, which refuses missing and system reasons. New names are trimmed by
 * RequireName and then checked by EnsureUniqueAsync against all of the organization's reasons,
 * ignoring case. Deletion only stamps DeletedAt, so the record stays stored. Failures surface as
 * StockWriteOffException, the same type the write-off service throws.
 */
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

/// <summary>
///     The list the write-offs are filed under: telling why the stock left, it is what tells the spoilage
///     from the theft.
/// </summary>
public class WriteOffReasonService
{
    IWriteOffReasonRepository reasonRepository;

    public WriteOffReasonService(IWriteOffReasonRepository reasons)
    {
        reasonRepository = reasons;
    }

    public async Task<WriteOffReason> AddAsync(Guid organizationId, string name, CancellationToken ct = default)
    {
        name = RequireName(name);
        // Passes null as the excluded id, since a new reason has no stored counterpart to skip in
        // the duplicate check.
        await EnsureUniqueAsync(organizationId, name, null, ct);

        WriteOffReason reason = new()
        {
            OrganizationId = organizationId,
            Name = name
        };

        await reasonRepository.SaveAsync(reason, ct);
        return reason;
    }

    public async Task RenameAsync(Guid id, string name, CancellationToken ct = default)
    {
        WriteOffReason reason = await LoadEditableAsync(id, ct);

        name = RequireName(name);
        // Excluding the reason's own id lets it change only the case of its name, such as
        // "spoilage" to "Spoilage", without clashing with itself.
        await EnsureUniqueAsync(reason.OrganizationId, name, id, ct);

        reason.Name = name;
        reason.UpdatedAt = DateTime.UtcNow;

        await reasonRepository.SaveAsync(reason, ct);
    }

    /// <summary>Hides a reason without taking it away from the write-offs filed under it.</summary>
    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        WriteOffReason reason = await LoadEditableAsync(id, ct);

        reason.Active = active;
        reason.UpdatedAt = DateTime.UtcNow;

        await reasonRepository.SaveAsync(reason, ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        WriteOffReason reason = await LoadEditableAsync(id, ct);

        // Only timestamps change, and the reason is saved back rather than removed from the
        // repository.
        reason.DeletedAt = DateTime.UtcNow;
        reason.UpdatedAt = DateTime.UtcNow;

        await reasonRepository.SaveAsync(reason, ct);
    }

    async Task<WriteOffReason> LoadEditableAsync(Guid id, CancellationToken ct)
    {
        WriteOffReason? reason = await reasonRepository.GetByIdAsync(id, ct);
        if (reason is null)
        {
            throw new StockWriteOffException("Unknown reason.");
        }

        if (reason.IsSystem)
        {
            throw new StockWriteOffException("A system reason cannot be changed.");
        }

        return reason;
    }

    static string RequireName(string name)
    {
        return string.IsNullOrWhiteSpace(name) ? throw new StockWriteOffException("A reason needs a name.") : name.Trim();
    }

    async Task EnsureUniqueAsync(
        Guid organizationId,
        string name,
        Guid? exceptId,
        CancellationToken ct)
    {
        IReadOnlyList<WriteOffReason> reasons = await reasonRepository.GetAllAsync(organizationId, ct);

        // Names are compared after trimming and with ordinal case-insensitivity, so " Theft " and
        // "THEFT" clash.
        bool taken = reasons.Any(r => r.Id != exceptId &&
                                      string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        if (taken)
        {
            throw new StockWriteOffException("There is already a reason with that name.");
        }
    }
}
