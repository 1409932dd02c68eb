using System.Text.Json.Serialization;

namespace Valdarex.Catalog.Entities;

public class ExchangeRate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid CurrencyId { get; init; }
    public Guid BaseCurrencyId { get; init; }

    /// <summary>Units of base currency per 1 unit of currency.</summary>
    public decimal Rate { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Kept out of the sync payload, which carries the ids; each currency has its own event.
    [JsonIgnore]
    public Currency Currency { get; init; } = null!;
    [JsonIgnore]
    public Currency BaseCurrency { get; init; } = null!;
}
