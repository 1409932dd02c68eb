/*
 * One currency's drawer figures for a shift. OpenAsync sets InitialAmount and leaves ActualAmount
 * and Difference null; CloseAsync fills in the totals, the counted amount and Difference, which is
 * counted minus expected, so a shortfall is negative.
 */
namespace Valdarex.POS.Entities;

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

    public Shift Shift { get; init; } = null!;
}
