namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Candidate values a new product starts from in the editor.
/// </summary>
/// <param name="Name">Suggested product name.</param>
/// <param name="Barcode">Suggested barcode.</param>
/// <param name="PackOfProductId">The product this one would be a pack of.</param>
/// <param name="CategoryId">Suggested category.</param>
public sealed record NewProductPrefill(
    string? Name = null,
    string? Barcode = null,
    Guid? PackOfProductId = null,
    Guid? CategoryId = null);
