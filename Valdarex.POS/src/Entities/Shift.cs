/*
 * Represents a user's session on a cash register, with its status, its opening and closing times,
 * its cash counts by currency and the expenses booked to it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class Shift : SyncableEntity
{
    public Guid CashRegisterId { get; init; }
    public Guid UserId { get; init; }
    public DateTime OpenedAt { get; init; } = DateTime.UtcNow;
    public ShiftStatus Status { get; set; }
    public DateTime? ClosedAt { get; set; }
    public ICollection<ShiftCashCount> CashCounts { get; init; }
    = new List<ShiftCashCount>();
    public ICollection<Expense> Expenses { get; init; }
    = new List<Expense>();
}

/// <summary>
/// Holds one currency's figures for a shift: the opening amount, the sales and order-payment
/// totals, and the counted amount and the difference, both of which may be null.
/// </summary>
public class ShiftCashCount
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ShiftId { get; init; }
    public Guid CurrencyId { get; init; }
    public decimal InitialAmount { get; set; }
    public decimal? ActualAmount { get; set; }
    public decimal TotalSales { get; set; }
    public decimal TotalOrderPayments { get; set; }
    public decimal? Difference { get; set; }
    public string? Denominations { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore]
    public Shift Shift { get; init; } = null!;
}
