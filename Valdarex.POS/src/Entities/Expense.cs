/*
 * Records an expense under a category, in a currency at an applied rate and for a period. It may
 * be tied to a shift and, when fixed, may belong to a recurring series.
 */
using System;
using System.Text.Json.Serialization;
using Valdarex.POS.Enums;
using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class Expense : SyncableEntity
{
    public Guid? ShiftId { get; init; }
    public Guid CategoryId { get; set; }
    public string Description { get; set; }
    public decimal Amount { get; set; }
    public Guid CurrencyId { get; init; }
    public decimal AppliedRate { get; init; }
    public DateOnly Date { get; init; }
    public ExpensePeriod Period { get; init; }
    public bool IsFixed { get; set; }              
    public DateOnly? FixedUntil { get; set; }       
    public string Recurrence { get; set; }          
    public Guid? FixedSeriesId { get; init; }       
    /// <summary>
    /// The category and shift links are kept out of JSON: the payload carries their ids, and each
    /// row travels in its own event.
    /// </summary>
    [JsonIgnore]
    public ExpenseCategory Category { get; init; } = null!;
    [JsonIgnore]
    public Shift Shift { get; init; } = null!;
}
