using System.Text.Json.Serialization;

namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Total del <see cref="Package"/> agrupado por moneda de capital (<c>ValuationCurrency</c>):
/// costo de mercancía + gastos en esa moneda de costeo, o paquetes liquidados separados si mezclas
/// monedas.
/// </summary>
public class PackageTotal
{
    public System.Guid Id { get; init; } = System.Guid.NewGuid();
    public System.Guid PackageId { get; init; }
    public System.Guid CurrencyId { get; init; }
    public decimal Total { get; set; }
    public System.DateTime CreatedAt { get; init; } = System.DateTime.UtcNow;
    public System.DateTime UpdatedAt { get; set; } = System.DateTime.UtcNow;

    [JsonIgnore]
    public Package Package { get; init; } = null!;
}
