using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// One product sold on a ticket: the sale it came from, how many, and for how much.
/// The quantity is kept apart from the amount so that a group of lines can total the
/// quantity up as well as the money.
/// </summary>
public sealed record ProductTicket(Sale Sale, decimal Quantity, decimal Amount);
