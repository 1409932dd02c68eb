/*
 * Models a sale with its items and payments, and derives the amount paid, the balance, the payment
 * state and the overdue status from them. Each payment converts its own amount into the sale
 * currency at its own rate, and the sale sums those converted amounts. The payment state also
 * depends on whether any payment still awaits confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

using SaleFulfilment = Enums.SaleFulfilment;

public class Sale : SyncableEntity
{
    public Guid? RegisteredInShiftId { get; set; }
    public Guid? DeliveredInShiftId { get; set; }
    public Guid CurrencyId { get; init; }
    public decimal AppliedExchangeRate { get; init; }
    public decimal Total { get; set; }
    public bool AtCost { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Notes { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public SaleFulfilment Fulfilment { get; set; } = SaleFulfilment.Delivered;
    public Guid CreatedByUserId { get; set; }
    public Guid? CustomerId { get; set; }
    public string? IdempotencyKey { get; init; }
    public Guid DeviceId { get; set; }
    public int Sequence { get; set; }
    /// <summary>
    /// Sums each payment after conversion to the sale currency, so a sale with no payments has paid
    /// 0.
    /// </summary>
    public decimal AmountPaid
        => Payments.Sum(p => p.AmountInSaleCurrency);
    /// <summary>
    /// Never negative: with a Total of 100 and 120 paid, Balance is 0, not -20.
    /// </summary>
    public decimal Balance
        => Math.Max(Total - AmountPaid, 0m);
    public bool IsFullyPaid
        => AmountPaid >= Total;

    /// <summary>
    /// An unconfirmed payment takes precedence over the amounts, so any pending payment makes the
    /// sale SettledUnconfirmed. Otherwise, with a Total of 100, paying 0 gives Unpaid, 60 gives
    /// Partial and 100 or more gives Settled.
    /// </summary>
    public PaymentState PaymentState
        => Payments.Any(p => p.IsPendingConfirmation)
            ? PaymentState.SettledUnconfirmed
            : AmountPaid <= 0m
                ? PaymentState.Unpaid
                : !IsFullyPaid
                    ? PaymentState.Partial
                    : PaymentState.Settled;
    public bool IsOpen
        => Fulfilment is not (SaleFulfilment.Delivered or SaleFulfilment.Cancelled);
    /// <summary>
    /// Only an open sale with a due date can be overdue, and only when that date falls on a day
    /// before today; a sale due today is not overdue.
    /// </summary>
    public bool IsOverdueOn(DateOnly today)
        => IsOpen && DueDate is { } due && DateOnly.FromDateTime(due) < today;
    public ICollection<SaleItem> Items { get; init; } = new List<SaleItem>();
    public ICollection<SalePayment> Payments { get; init; }
        = new List<SalePayment>();
}

public class SaleItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SaleId { get; init; }
    public Guid? ProductId { get; init; }
    public string? Description { get; set; }
    public decimal Quantity { get; init; }
    public Guid? PackId { get; init; }
    public decimal UnitsPerItem { get; init; } = 1m;

    /// <summary>
    /// Units taken from stock: 3 packs of 12 give 36.
    /// </summary>
    [JsonIgnore]
    public decimal StockQuantity
        => Quantity * UnitsPerItem;

    public decimal UnitPrice { get; init; }
    public decimal Subtotal { get; init; }
    [JsonIgnore]
    public Sale Sale { get; init; } = null!;
}

public class SalePayment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid SaleId { get; init; }
    public Guid ShiftId { get; init; }
    public PaymentMethod Method { get; init; }
    public decimal Amount { get; init; }
    public Guid CurrencyId { get; init; }
    public decimal AppliedRate { get; init; }
    public Guid? PaymentAccountId { get; init; }
    public string? Reference { get; set; }
    public string? QrReference { get; init; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Only transfers and online payments need confirmation, so a payment by any other method is
    /// never pending.
    /// </summary>
    public bool IsPendingConfirmation
        => Method is PaymentMethod.Transfer or PaymentMethod.Online
           && ConfirmedAt is null;
    /// <summary>
    /// Converts at the payment's own rate and rounds to two decimals: 7 at a rate of 1.2345 gives
    /// 8.6415, which rounds to 8.64.
    /// </summary>
    public decimal AmountInSaleCurrency
        => decimal.Round(Amount * AppliedRate, 2);
    [JsonIgnore]
    public Sale Sale { get; init; } = null!;
}
