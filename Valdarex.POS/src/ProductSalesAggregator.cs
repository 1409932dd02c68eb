using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;

namespace Valdarex.POS;

/// <summary>
/// Raw per-item-row input for a products-sold report.
/// </summary>
public sealed record ProductSalesRaw(Guid? ProductId, decimal Rate, decimal Quantity, decimal Subtotal, int Tickets);

/// <summary>The slicing a products-sold report asks for. A <c>null</c> Guid slice means "all".</summary>
public sealed record ProductSalesFilter(
    Guid OrganizationId,
    DateTime FromUtc,
    DateTime ToUtc,
    Guid? ShiftId = null,
    Guid? CashierId = null,
    Guid? LocationId = null,
    Guid? CategoryId = null);
