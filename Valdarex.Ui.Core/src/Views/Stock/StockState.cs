namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>Which entries the stock lookup lists by quantity.</summary>
public enum StockState { All, InStock, OutOfStock, Negative }
