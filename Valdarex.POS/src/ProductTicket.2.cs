/*
 * Pairs a Sale with a quantity and an amount in one immutable record.
 */
using Valdarex.POS.Entities;

namespace Valdarex.POS;

public sealed record ProductTicket( Sale Sale, decimal Quantity, decimal Amount );
