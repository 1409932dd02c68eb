/*
 * A sale with its lines and payments. What has been paid is never stored: it is recomputed from
 * Payments on each read, with each payment converted to the sale's currency at its own rate.
 */
using System.Text.Json.Serialization;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class Sale : SyncableEntity
{
    public Guid? RegisteredInShiftId { get; set; }
    public Guid? DeliveredInShiftId { get; set; }
    public Guid CurrencyId { get; init; }
    public decimal AppliedExchangeRate { get; init; }
    public decimal Total { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Notes { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public Guid CreatedByUserId { get; set; }
    public SaleFulfilment Fulfilment { get; set; } = SaleFulfilment.Delivered;
    public Guid? CustomerId { get; set; }

    public string? IdempotencyKey { get; init; }
    public Guid DeviceId { get; set; }
    public int Sequence { get; set; }
    public ICollection<SaleItem> Items { get; init; } = [];
    public ICollection<SalePayment> Payments { get; init; } = [];

    // Derived from the payments — a stored balance to append to would drift
    // as payments stretch over months and sync from several devices.
    public decimal AmountPaid => Payments.Sum(p => p.AmountInSaleCurrency);
    /// <summary>
    /// Clamped at zero, so paying 110 on a Total of 100 gives a Balance of 0 while IsFullyPaid
    /// stays true.
    /// </summary>
    public decimal Balance => Math.Max(Total - AmountPaid, 0);
    public bool IsFullyPaid => AmountPaid >= Total;

    /// <summary>
    /// Checked in order: any unconfirmed transfer or online payment wins over the amounts, so even
    /// a half-paid sale reads SettledUnconfirmed. Only after that do zero, full and partial payment
    /// apply.
    /// </summary>
    public PaymentState PaymentState => Payments.Any(p => p.IsPendingConfirmation)
        ? PaymentState.SettledUnconfirmed
        : AmountPaid <= 0 ? PaymentState.Unpaid
        : IsFullyPaid ? PaymentState.Settled
        : PaymentState.Partial;

    public bool IsOpen => Fulfilment is not (SaleFulfilment.Delivered or SaleFulfilment.Cancelled);

    /// <summary>
    /// Only sales that are neither delivered nor cancelled can be overdue, and a sale due today is
    /// not yet overdue.
    /// </summary>
    public bool IsOverdueOn(DateOnly today) =>
        IsOpen && DueDate is { } due && DateOnly.FromDateTime(due) < today;
}
