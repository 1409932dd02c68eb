/*
 * Moves a sale through its life. It is created, shifted between fulfilment stages, and delivered,
 * possibly in another shift and by another user. It is paid through payments that can be confirmed
 * later, or cancelled with a recorded reason.
 */
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.POS.Abstractions;

public interface ISaleService
{
    Task<Sale> CreateAsync(Sale sale, CancellationToken ct = default);

    Task<Sale> ChangeStatusAsync(Guid saleId, SaleFulfilment newStatus, CancellationToken ct = default);

    /// <param name="deliveredByUserId">Who actually executed the delivery.</param>
    Task<Sale> DeliverAsync(Guid saleId, Guid? deliveredInShiftId, CancellationToken ct = default, Guid? deliveredByUserId = null);

    Task AddPaymentAsync(Guid saleId, SalePayment payment, CancellationToken ct = default);

    /// <summary>
    /// Confirms one payment, found by paymentId on the sale; it must have been added by
    /// AddPaymentAsync first. The reference is optional.
    /// </summary>
    Task ConfirmPaymentAsync(Guid saleId, Guid paymentId, string? reference = null, CancellationToken ct = default);

    /// <summary>
    /// Returns the Cancellation record built from the user and reason.
    /// </summary>
    Task<Cancellation> CancelAsync(Guid saleId, Guid userId, string reason, CancellationToken ct = default);
}
