/*
 * Turns raw sales and cost rows into one line per product id. Costs are grouped by product first,
 * then each sales group sums its quantity, tickets and rate-weighted net, and takes a cost if one
 * can be trusted.
 */
namespace Valdarex.POS;

public sealed record ProductSalesData(
	IReadOnlyList<ProductSalesRaw> Sales,
	IReadOnlyList<ProductCostRaw> Costs );

public static class ProductSalesCombiner
{
	public static IReadOnlyList<ProductSalesLine> Combine( ProductSalesData data )
	{
		var costs = data.Costs
			.GroupBy( c => c.ProductId )
			.ToDictionary( g => g.Key, g => g.ToList() );

		var lines = data.Sales
			.GroupBy( s => s.ProductId )
			.Select( g =>
			{
				decimal? cost = null;
				// Cost stays null when the group key is null, when there are no cost rows, or when
				// any row has UnitCost ≤ 0, so a single missing price hides the whole product's
				// cost.
				if ( g.Key is Guid id &&
				     costs.TryGetValue( id, out var rawCosts ) &&
				     rawCosts.Count > 0 &&
				     rawCosts.All( c => c.UnitCost > 0 ) )
				{
					cost = rawCosts.Sum( c => c.Quantity * c.UnitCost * c.Rate );
				}

				return new ProductSalesLine(
					g.Key,
					g.Sum( s => s.Quantity ),
					g.Sum( s => s.Tickets ),
					g.Sum( s => s.Subtotal * s.Rate ),
					cost );
			} )
			.ToList();

		return lines;
	}
}

public sealed record ProductSalesLine(
	Guid? ProductId,
	decimal Quantity,
	int Tickets,
	decimal Net,
	decimal? Cost )
{
	/// <summary>
	/// Profit and Margin are null whenever Cost is unknown.
	/// </summary>
	public decimal? Profit => Cost is { } c ? Net - c : null;
	/// <summary>
	/// Net must be positive for a margin; net 200 with cost 150 gives 0.25.
	/// </summary>
	public decimal? Margin => Cost is { } c && Net > 0 ? ( Net - c ) / Net : null;
}
