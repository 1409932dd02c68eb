/*
 * Picks the register this device should use: a stored assignment wins if it is still in the
 * organization's list from GetAllAsync, and otherwise a sole register is used and stored. The
 * open-shift and free-register lookups build on that same register list and the shift repository.
 * Assign writes the picker's choice into the store that GetAsync reads later.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// Resolves the active <see cref="CashRegister"/> for this device: the register saved from the picker
/// wins when it is still among the organization's registers; otherwise the organization's sole
/// register is used (and saved). The valid registers come from <see cref="ICashRegisterRepository"/>.
/// </summary>
public class CurrentRegister : ICurrentRegister
{
    private readonly ICashRegisterRepository registers;
    private readonly IShiftRepository shifts;
    private readonly IDeviceRegisterStore store;

    public CurrentRegister(ICashRegisterRepository registers, IShiftRepository shifts, IDeviceRegisterStore store)
    {
        this.registers = registers;
        this.shifts = shifts;
        this.store = store;
    }

    public async Task<CashRegister?> GetAsync(Guid organizationId, CancellationToken ct = default)
    {
        var all = await registers.GetAllAsync(organizationId, false, ct);

        // A stored id that is no longer among the registers is ignored but not cleared, so it
        // falls through to the single-register rule.
        if (store.RegisterId is { } assigned)
        {
            var stored = all.FirstOrDefault(r => r.Id == assigned);
            if (stored != null) return stored;
        }

        // With zero registers, or several and no valid stored choice, the result is null and the
        // choice is left to the picker. For example, two registers and nothing stored gives null.
        if (all.Count == 1)
        {
            // Once saved, later calls take the stored path, even after more registers are added.
            store.Save(all[0].Id);
            return all[0];
        }

        return null;
    }

    public async Task<Shift?> GetOpenShiftAsync(Guid organizationId, CancellationToken ct = default)
    {
        var register = await GetAsync(organizationId, ct);
        // If no register resolves, this returns null without querying shifts.
        return register is null ? null : await shifts.GetOpenAsync(organizationId, register.Id, ct);
    }

    /// <summary>The organization's registers, for the picker UI.</summary>
    public Task<IReadOnlyList<CashRegister>> GetChoicesAsync(Guid organizationId, CancellationToken ct = default)
        => registers.GetAllAsync(organizationId, false, ct);

    /// <summary>The first register that has no open shift, or <c>null</c> when every register is busy.</summary>
    public async Task<CashRegister?> GetFreeChoiceAsync(Guid organizationId, CancellationToken ct = default)
    {
        var all = await registers.GetAllAsync(organizationId, false, ct);

        // Registers are checked in repository order with one awaited query each, so the first free
        // one depends on that order.
        foreach (var register in all)
        {
            if (await shifts.GetOpenAsync(organizationId, register.Id, ct) == null)
                return register;
        }

        return null;
    }

    public void Assign(Guid registerId) => store.Save(registerId);
}
