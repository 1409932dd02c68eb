using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

/// <summary>
/// Lands in the cash bucket its currency belongs to — never in the sale's
/// AmountPaid, which counts money entering from clients.
/// </summary>
public class Expense : SyncableEntity
{
    public Guid? ShiftId { get; init; }
    public Guid CategoryId { get; init; }
    public string? Description { get; set; }
    public decimal Amount { get; init; }
    public Guid CurrencyId { get; init; }
    public decimal AppliedRate { get; init; }
    public DateOnly Date { get; init; }

    public ExpenseCategory Category { get; init; } = null!;

    [JsonIgnore]
    public Shift? Shift { get; init; }
}
