/*
 * Pairs one day's sales total with its cost, compared by value.
 */
namespace Valdarex.Ui.Core.Views.Reports;

public sealed record GrowthSale(DateTime Day, decimal Total, decimal Cost);
