/*
 * Wraps the concrete sale service so confirmed payments and cancellations leave an audit trail,
 * while creation, status changes, delivery and adding payments pass straight through. Each audit
 * entry is written only after the inner call returns, so a failing inner call logs nothing, and an
 * audit failure still reaches the caller after the change has been made.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Infrastructure.Services;

/// <summary>
/// Decorates SaleService, writing an audit entry when a payment is confirmed
/// or a sale is cancelled. All other calls pass straight through.
/// </summary>
public class AuditingSaleService(
    SaleService inner,
    ISaleRepository saleRepo,
    IAuditLogger auditLogger,
    ILocalizationService loc) : ISaleService
{
    public Task<Sale> CreateAsync(Sale sale, CancellationToken ct = default) =>
        inner.CreateAsync(sale, ct);

    public Task<Sale> ChangeStatusAsync(Guid saleId, SaleFulfilment newStatus, CancellationToken ct = default) =>
        inner.ChangeStatusAsync(saleId, newStatus, ct);

    public Task<Sale> DeliverAsync(Guid saleId, Guid? deliveredInShiftId, CancellationToken ct = default, Guid? deliveredByUserId = null) =>
        inner.DeliverAsync(saleId, deliveredInShiftId, ct, deliveredByUserId);

    public Task AddPaymentAsync(Guid saleId, SalePayment payment, CancellationToken ct = default) =>
        inner.AddPaymentAsync(saleId, payment, ct);

    public async Task ConfirmPaymentAsync(Guid saleId, Guid paymentId, string? reference = null, CancellationToken ct = default)
    {
        await inner.ConfirmPaymentAsync(saleId, paymentId, reference, ct);

        // Reloads the sale because the inner call returns no data; the entry is written only if
        // the payment is found and now carries a confirmation time.
        var sale = await saleRepo.GetByIdAsync(saleId, ct);
        var confirmed = sale?.Payments.FirstOrDefault(p => p.Id == paymentId);
        // The message fills in the payment amount and reference, using the localized not-available
        // text when the reference is null.
        if (confirmed?.ConfirmedAt is not null)
            await auditLogger.LogAsync("sale.payment_confirmed", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Audit_TransferConfirmed"), confirmed.Amount, confirmed.Reference ?? loc.Get("Str_Common_NA")),
                "Sale", saleId, ct: ct);
    }

    /// <summary>
    /// Cancels through the inner service, then audits the cancellation
    /// together with its reason.
    /// </summary>
    public async Task<Cancellation> CancelAsync(
        Guid saleId, Guid userId, string reason, CancellationToken ct = default)
    {
        // The reason passed in, not one read back from the stored cancellation, is what goes into
        // the audit message.
        var cancellation = await inner.CancelAsync(saleId, userId, reason, ct);

        await auditLogger.LogAsync("sale.cancelled", AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Audit_SaleCancelled"), reason),
            "Sale", saleId, ct: ct);

        return cancellation;
    }
}
