/*
 * Resolves where sales, payments, expenses and shifts took place, by chaining shift to cash
 * register to location. Build creates a shift-to-location map once, and the lookup and Filter
 * methods read only that map, so it must be rebuilt when shifts or registers change.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS;

public sealed class SaleLocations
{
	/// <summary>
	/// Shift id to location id; a shift that is missing from this map has no known location.
	/// </summary>
	private readonly Dictionary<Guid, Guid> _byShift;

	private SaleLocations( Dictionary<Guid, Guid> byShift )
	{
		_byShift = byShift;
	}

	public static SaleLocations Build( Guid organizationId, IEnumerable<Shift> shifts, IEnumerable<Valdarex.POS.Entities.CashRegister> registers )
	{
		// A register with an empty LocationId is assigned the organization's default location;
		// duplicate register ids make ToDictionary throw.
		var byRegister = registers.ToDictionary(
			r => r.Id,
			r => r.LocationId == Guid.Empty ? Inventory.DefaultLocation.IdFor( organizationId ) : r.LocationId );

		var byShift = new Dictionary<Guid, Guid>();
		foreach ( var shift in shifts )
		{
			// Shifts whose register is not in the given list are skipped.
			if ( byRegister.TryGetValue( shift.CashRegisterId, out var location ) )
				byShift[shift.Id] = location;
		}

		return new SaleLocations( byShift );
	}

	public Guid? OfShift( Guid? shiftId )
		=> shiftId.HasValue && _byShift.TryGetValue( shiftId.Value, out var location ) ? location : null;

	/// <summary>
	/// Where a sale happened: the place of the shift that delivered it,
	/// or, for a ticket not yet delivered, of the shift that registered it.
	/// </summary>
	public Guid? OfSale( Sale sale ) => OfShift( sale.DeliveredInShiftId ) ?? OfShift( sale.RegisteredInShiftId );

	/// <summary>
	/// An unknown shift gives null, which never equals a Guid, so this returns false.
	/// </summary>
	public bool ShiftIsIn( Guid shiftId, Guid locationId ) => OfShift( shiftId ) == locationId;

	/// <summary>
	/// A null locationId returns every item as a new list; otherwise items whose location can't be
	/// resolved are dropped.
	/// </summary>
	public IReadOnlyList<Sale> Filter( IEnumerable<Sale> sales, Guid? locationId )
		=> locationId is { } place
			? sales.Where( s => OfSale( s ) == place ).ToList()
			: sales.ToList();

	public IReadOnlyList<SalePayment> Filter( IEnumerable<SalePayment> payments, Guid? locationId )
		=> locationId is { } place
			? payments.Where( p => OfShift( p.ShiftId ) == place ).ToList()
			: payments.ToList();

	public IReadOnlyList<Expense> Filter( IEnumerable<Expense> expenses, Guid? locationId )
		=> locationId is { } place
			? expenses.Where( e => OfShift( e.ShiftId ) == place ).ToList()
			: expenses.ToList();

	public IReadOnlyList<Shift> Filter( IEnumerable<Shift> shifts, Guid? locationId )
		=> locationId is { } place
			? shifts.Where( s => OfShift( s.Id ) == place ).ToList()
			: shifts.ToList();
}
