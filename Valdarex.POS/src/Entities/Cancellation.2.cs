namespace Valdarex.POS.Entities;

public class Cancellation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SaleId { get; init; }
    public Guid UserId { get; init; }
    public string Reason { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public Sale Sale { get; init; } = null!;
}
