namespace Valdarex.Ui.Core.Views.Transfers;

/// <summary>
/// One catalog row on the transfer dialog: what it is, the stock on both
/// sides, and whether it can be moved at all.
/// </summary>
public sealed record TransferTileRow(
    Valdarex.Catalog.Entities.Product Product,
    decimal OriginStock,
    decimal DestinationStock,
    string StockNote,
    object? Image,
    bool CanMove);
