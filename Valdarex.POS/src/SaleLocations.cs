/*
 * Builds one map from shift to location out of the registers and shifts, then answers every lookup
 * and filter from that map alone. A sale is placed through its delivering shift, or failing that
 * its registering shift. Payments, expenses and shifts are placed through their own shift id.
 * Anything that cannot be placed resolves to null: a location filter drops it, and a null filter
 * keeps everything.
 */
using Valdarex.Inventory;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// Resolves each sale to the place its stock left from.
///
/// A sale does not name its place. It belongs to a shift, which was opened on a
/// register, which is credited to a place. Two steps of indirection, so a
/// per-location report needs this built once and reused.
///
/// The shift that delivered a sale counts first; a sale not yet delivered falls back
/// to the shift it was registered in.
/// </summary>
public sealed class SaleLocations
{
    /// <summary>
    /// Maps a shift id to a location id. It holds only shifts whose register was among those given
    /// to Build, and it is never changed after construction.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _byShift;

    /// <summary>
    /// The constructor is private, so Build is the only way to create the map.
    /// </summary>
    private SaleLocations(Dictionary<Guid, Guid> byShift) => _byShift = byShift;

    /// <summary>
    /// Builds the resolver from the registers and the shifts.
    ///
    /// A register with no place is credited to the organization's default one, which is
    /// what its sales decrement. Left unresolved, its shifts would disappear from every
    /// per-location report even though the totals still counted them.
    /// </summary>
    public static SaleLocations Build(Guid organizationId, IEnumerable<Shift> shifts, IEnumerable<CashRegister> registers)
    {
        // ToDictionary throws when two registers share an id. A register with Guid.Empty as its
        // location takes DefaultLocation.IdFor for the organization instead.
        var byRegister = registers.ToDictionary(
            r => r.Id,
            r => r.LocationId == Guid.Empty ? DefaultLocation.IdFor(organizationId) : r.LocationId);

        var byShift = new Dictionary<Guid, Guid>();

        foreach (var shift in shifts)
        {
            // A shift whose register is not in the list is left out of the map, so its sales,
            // payments and expenses resolve to null.
            if (byRegister.TryGetValue(shift.CashRegisterId, out var place))
            {
                // Assigning through the indexer lets a repeated shift id overwrite the earlier
                // entry instead of throwing.
                byShift[shift.Id] = place;
            }
        }

        return new SaleLocations(byShift);
    }

    /// <summary>
    /// The place a shift sells from, or <c>null</c> when it cannot be resolved.
    /// </summary>
    public Guid? OfShift(Guid? shiftId)
        => shiftId is { } id && _byShift.TryGetValue(id, out var place) ? place : null;

    /// <summary>The place a sale sold from, or <c>null</c> when it cannot be resolved.</summary>
    public Guid? OfSale(Sale sale)
        => OfShift(sale.DeliveredInShiftId) ?? OfShift(sale.RegisteredInShiftId);

    /// <summary>
    /// Whether a shift was opened on a register credited to the place.
    /// </summary>
    public bool ShiftIsIn(Guid shiftId, Guid locationId) => OfShift(shiftId) == locationId;

    /// <summary>
    /// The subset of sales that belongs to a place. <c>null</c> leaves them all.
    /// </summary>
    public IReadOnlyList<Sale> Filter(IEnumerable<Sale> sales, Guid? locationId)
        => locationId is { } place
            ? sales.Where(s => OfSale(s) == place).ToList()
            : sales.ToList();

    /// <summary>
    /// The payments registered while a place's register was open. <c>null</c> leaves
    /// them all. A payment that cannot be placed is left out of every place rather
    /// than guessed at.
    /// </summary>
    public IReadOnlyList<SalePayment> Filter(IEnumerable<SalePayment> payments, Guid? locationId)
        => locationId is { } place
            ? payments.Where(p => OfShift(p.ShiftId) == place).ToList()
            : payments.ToList();

    /// <summary>The subset of expenses that belongs to a place. <c>null</c> leaves them all.</summary>
    public IReadOnlyList<Expense> Filter(IEnumerable<Expense> expenses, Guid? locationId)
        => locationId is { } place
            ? expenses.Where(e => OfShift(e.ShiftId) == place).ToList()
            : expenses.ToList();

    /// <summary>The subset of shifts that belongs to a place. <c>null</c> leaves them all.</summary>
    public IReadOnlyList<Shift> Filter(IEnumerable<Shift> shifts, Guid? locationId)
        => locationId is { } place
            ? shifts.Where(s => OfShift(s.Id) == place).ToList()
            : shifts.ToList();
}
