namespace Valdarex.Ui.Core.Views.Stock;

/// <summary>Una opción del selector de existencias de la consulta: un <see cref="StockState"/> con su
/// rótulo visible.</summary>
public sealed record StockStateChoice(StockState Value, string Label);
