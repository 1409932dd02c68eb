/*
 * Records one movement of cash out of or into a shift's drawer, with its currency, applied rate
 * and reason.
 */
using System;
using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class CashWithdrawal : SyncableEntity
{
    public Guid ShiftId { get; init; }
    public decimal Amount { get; init; }
    public Guid CurrencyId { get; init; }
    public Guid UserId { get; init; }
    public DateTime? CancelledAt { get; set; }
    public bool IsDeposit { get; init; }

    /// <summary>
    /// Deposits add and withdrawals subtract, so a withdrawal of 50 gives -50.
    /// </summary>
    [JsonIgnore]
    public decimal SignedAmount
        => IsDeposit ? Amount : -Amount;

    public decimal AppliedRate { get; init; } = 1m;
    public string Reason { get; init; } = string.Empty;
}
