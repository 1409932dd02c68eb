using System;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// Result of the per-package line-item form (one row of the shared list, whether
/// added before a supplier exists or edited afterward).
/// </summary>
public record PackageItemFormResult(
    Guid ProductId,
    decimal Quantity,
    decimal PurchaseCost,
    Guid PurchaseCurrencyId,
    Guid? FormatId = null,
    string? FormatName = null,
    decimal UnitsPerFormat = 1m,
    Guid? SupplierId = null,
    Guid? LocationId = null,
    DateOnly? ManufacturedOn = null,
    DateOnly? ExpiresOn = null);
