/*
 * Reads and writes sales and their payments for an organization: lookups by id or idempotency key,
 * lists by shift, date range, customer, open or pending state, a paged view, and a sequence
 * counter per device. The delivery, multi-shift payment and product-sales queries have default
 * bodies that throw NotSupportedException, so an implementation must override each one that
 * callers use. SaleNumberCollisionException carries a fixed message about a duplicate number on
 * one device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Abstractions;

public interface ISaleRepository
{
    Task<Sale?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Scoped by organization id as well as the key string; null when no sale in that organization
    /// carries the key.
    /// </summary>
    Task<Sale?> GetByIdempotencyKeyAsync(Guid organizationId, string key, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetTouchingShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Paging uses skip and take offsets and returns a PagedResult rather than a plain list;
    /// fulfilment, search and sort arguments are all optional.
    /// </summary>
    Task<PagedResult<Sale>> GetPageAsync(Guid organizationId, int skip, int take, IReadOnlyList<SaleFulfilment>? fulfilments = null, string? search = null, string? sortBy = null, bool sortDescending = false, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetOpenAsync(Guid organizationId, CancellationToken ct = default);
    Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<SalePayment>> GetPaymentsByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<PagedResult<Sale>> GetByCustomerAsync(Guid organizationId, Guid customerId, int skip, int take, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetPendingPaymentAsync(Guid organizationId, CancellationToken ct = default);

    /// <summary>
    /// Takes both organization and device ids, matching the device-scoped wording of
    /// SaleNumberCollisionException.
    /// </summary>
    Task<int> GetNextSequenceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);

    Task SaveAsync(Sale sale, CancellationToken ct = default);

    /// <summary>Delivered sales whose delivery timestamp falls inside the range.</summary>
    Task<IReadOnlyList<Sale>> GetDeliveredInRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default) =>
        throw new NotSupportedException();

    /// <summary>Delivered sales whose delivering shift is one of the given shifts.</summary>
    Task<IReadOnlyList<Sale>> GetDeliveredInShiftsAsync(Guid organizationId, IReadOnlyCollection<Guid> shiftIds, CancellationToken ct = default) =>
        throw new NotSupportedException();

    /// <summary>Payments recorded against the given shifts.</summary>
    Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftsAsync(Guid organizationId, IReadOnlyCollection<Guid> shiftIds, CancellationToken ct = default) =>
        throw new NotSupportedException();

    /// <summary>Sales of one product over a window, with profit when <paramref name="withCost"/> is set.</summary>
    Task<ProductSalesData> GetProductSalesAsync(ProductSalesFilter filter, bool withCost, CancellationToken ct = default) =>
        throw new NotSupportedException();

    /// <summary>Up to <paramref name="take"/> sales carrying a line for the product.</summary>
    Task<IReadOnlyList<ProductTicket>> GetProductTicketsAsync(ProductSalesFilter filter, Guid productId, int take, CancellationToken ct = default) =>
        throw new NotSupportedException();
}

/// <summary>
/// Signals a duplicate sale number on one device; both constructors use the same message.
/// </summary>
public sealed class SaleNumberCollisionException : Exception
{
    public SaleNumberCollisionException()
        : base("Another sale already has this number on this device.")
    {
    }

    /// <summary>
    /// Keeps the causing exception as InnerException so its details are not lost.
    /// </summary>
    public SaleNumberCollisionException(Exception inner)
        : base("Another sale already has this number on this device.", inner)
    {
    }
}
