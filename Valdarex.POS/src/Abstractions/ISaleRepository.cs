/*
 * Defines how sales and their payments are stored and queried: by id, idempotency key, shift, date
 * range, customer, open or pending state and page, plus the per-device sequence used to number
 * sales. Several members have default bodies, so an implementation only has to supply the core
 * queries. The optional members throw NotSupportedException, return an empty list or fall back to
 * the organization-wide page unless they are overridden. A dedicated exception reports a sale
 * number that is already in use on a device.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Sync;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SaleFulfilment = Valdarex.POS.Enums.SaleFulfilment;
namespace Valdarex.POS.Abstractions;

/// <summary>
/// Every criterion defaults to null, so a caller sets only the criteria it searches by.
/// </summary>
public sealed record SaleSearchQuery(
    int? Sequence = null,
    string? ShortKey = null,
    decimal? Amount = null,
    string? Reference = null,
    Guid? OnlyCreatedBy = null);
public interface ISaleRepository
{
    Task<Sale?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Finds a sale by its idempotency key within one organization, which matches
    /// Sale.IdempotencyKey.
    /// </summary>
    Task<Sale?> GetByIdempotencyKeyAsync(Guid organizationId, string key, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetByShiftAsync(Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetTouchingShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    /// <summary>
    /// Returns one page by skipping skip results and taking take; the fulfilment list, the search
    /// text and the sort are all optional. GetPageForCustomerAsync falls back to this method by
    /// default.
    /// </summary>
    Task<PagedResult<Sale>> GetPageAsync(
        Guid organizationId,
        int skip,
        int take,
        IReadOnlyList<SaleFulfilment>? fulfilments = null,
        string? search = null,
        string? sortBy = null,
        bool sortDescending = false,
        CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetOpenAsync(Guid organizationId, CancellationToken ct = default);
    Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftAsync(Guid organizationId, Guid shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<SalePayment>> GetPaymentsByDateRangeAsync(Guid organizationId, DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<PagedResult<Sale>> GetByCustomerAsync(Guid organizationId, Guid customerId, int skip, int take, CancellationToken ct = default);
    Task<IReadOnlyList<Sale>> GetPendingPaymentAsync(Guid organizationId, CancellationToken ct = default);
    /// <summary>
    /// Returns the next sale number for one device in an organization, so numbering is kept per
    /// device, in line with Sale.DeviceId and Sale.Sequence.
    /// </summary>
    Task<int> GetNextSequenceAsync(Guid organizationId, Guid deviceId, CancellationToken ct = default);
    Task SaveAsync(Sale sale, CancellationToken ct = default);

    /// <summary>
    /// Here and in the optional members that follow, the default body throws NotSupportedException.
    /// A call to one that an implementation has not overridden therefore fails at run time, not at
    /// compile time.
    /// </summary>
    Task<IReadOnlyList<Sale>> GetDeliveredInRangeAsync(Guid organizationId,
                                                DateTime fromDate,
                                                DateTime toDate,
                                                CancellationToken ct = default)
        => throw new NotSupportedException();

    Task<IReadOnlyList<Sale>> GetDeliveredInShiftsAsync(Guid organizationId,
                                                        IReadOnlyCollection<Guid> shiftIds,
                                                        CancellationToken ct = default)
        => throw new NotSupportedException();

    Task<IReadOnlyList<SalePayment>> GetPaymentsByShiftsAsync(Guid organizationId,
                                                              IReadOnlyCollection<Guid> shiftIds,
                                                              CancellationToken ct = default)
        => throw new NotSupportedException();

    /// <summary>
    /// Returns an empty list by default instead of throwing, so callers see no sold products unless
    /// this method is overridden.
    /// </summary>
    Task<IReadOnlyList<Guid>> GetSoldProductIdsAsync(Guid organizationId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<Guid>>(Array.Empty<Guid>());

    /// <summary>
    /// The default body ignores customerId and returns the organization-wide page, so an
    /// implementation has to override it to filter by customer.
    /// </summary>
    Task<PagedResult<Sale>> GetPageForCustomerAsync(
        Guid organizationId,
        Guid customerId,
        int skip,
        int take,
        IReadOnlyList<SaleFulfilment>? fulfilments = null,
        string? search = null,
        string? sortBy = null,
        bool sortDescending = false,
        CancellationToken ct = default)
        => GetPageAsync(organizationId, skip, take, fulfilments, search, sortBy, sortDescending, ct);

    Task<ProductSalesData> GetProductSalesAsync(
        ProductSalesFilter filter,
        bool withCost,
        CancellationToken ct = default,
        ISheetUnitCosts? sheetCosts = null)
        => throw new NotSupportedException();

    Task<IReadOnlyList<ProductTicket>> GetProductTicketsAsync(
        ProductSalesFilter filter,
        Guid productId,
        int take,
        CancellationToken ct = default)
        => throw new NotSupportedException();

    Task<IReadOnlyList<Sale>> SearchAsync(
        Guid organizationId,
        SaleSearchQuery query,
        int take,
        CancellationToken ct = default)
        => throw new NotSupportedException();
}
/// <summary>
/// Reports that a sale number is already taken on the device; the second constructor keeps the
/// underlying exception as InnerException.
/// </summary>
public sealed class SaleNumberCollisionException : Exception
{
    public SaleNumberCollisionException()
        : base("Another sale already has this number on this device.") { }
    public SaleNumberCollisionException(Exception inner)
        : base("Another sale already has this number on this device.", inner) { }
}
