using System.Text.Json.Serialization;

namespace Valdarex.Catalog.Entities;

public class ProductPrice
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ProductId { get; init; }
    public Guid CurrencyId { get; init; }

    /// <summary>Always in the currency of this row — never implicitly base.</summary>
    public decimal Price { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>What the user actually typed and in which currency:
    /// the other rows are conversions of it, each rounded under its own rules.</summary>
    public Guid? EnteredCurrencyId { get; set; }

    /// <summary>Amount the user typed, in EnteredCurrencyId — Price is its conversion.</summary>
    public decimal? EnteredAmount { get; set; }

    [JsonIgnore]
    public Product Product { get; init; } = null!;
}
