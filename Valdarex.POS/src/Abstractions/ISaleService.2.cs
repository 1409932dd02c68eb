using System;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

public interface ISaleService
{
    Task<Sale> CreateAsync(Sale sale, CancellationToken ct = default);
    /// <summary>Change fulfilment status. Delivered and cancelled are separate operations.</summary>
    Task<Sale> ChangeStatusAsync(Guid saleId, SaleFulfilment newStatus, CancellationToken ct = default);
    /// <param name="deliveredInShiftId">The shift the delivery is counted in; null when there is no open shift.</param>
    /// <param name="deliveredByUserId">The user performing the delivery.</param>
    Task<Sale> DeliverAsync(Guid saleId, Guid? deliveredInShiftId, CancellationToken ct = default, Guid? deliveredByUserId = null);
    Task AddPaymentAsync(Guid saleId, SalePayment payment, CancellationToken ct = default);
    Task ConfirmPaymentAsync(Guid saleId, Guid paymentId, string? reference = null, CancellationToken ct = default);
    Task<Cancellation> CancelAsync(Guid saleId, Guid userId, string reason, CancellationToken ct = default);
}
