/*
 * Holds one period's figures in an immutable record; its nullable members can carry no value,
 * while Sold, CostOfSales, Profit, Inventory and InventoryChange always do.
 */
namespace Valdarex.Ui.Core.Views.Reports;

public sealed record GrowthRow(GrowthPeriod Period, decimal Sold, decimal CostOfSales, decimal Profit, decimal? Margin, decimal? Expenses, decimal? Result,
    decimal Inventory, decimal InventoryChange, decimal? Turns, decimal? ProfitPerInventory, decimal? Rate,
    decimal? InventoryFx, decimal? ProfitFx, decimal? SoldChange, decimal? ProfitChange, decimal? InventoryChangeFraction,
    decimal? SoldAverage4, decimal? ProfitAverage4);
