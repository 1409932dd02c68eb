namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>One row of the product control under stock: a lot, or a
/// product's lots summed, with its quantity, dates and expiry
/// state.</summary>
public sealed record ProductControlRow(
    System.Guid LotId, string Code, string Description, string Unit,
    System.DateOnly? EntryDate, System.DateOnly? ManufacturedOn, System.DateOnly? ExpiresOn,
    decimal Quantity, string QuantityText, ExpiryState State,
    string EntryText, string ManufacturedText, string ExpiresText,
    // A sum row aggregates the product's lots: how many there are, and
    // the product it stands for.
    int LotCount = 1, System.Guid ProductId = default, string ProductName = "");
