using System;
using Valdarex.Catalog.Entities;

namespace Valdarex.Ui.Core.Views.POS;

/// <summary>Fila del selector de producto, ya resuelta contra la divisa de visualización.</summary>
public record PosProductRow(
    Product Product,
    decimal Price,
    decimal? Stock,
    string CurrencyCode,
    bool IsPinned = false,
    object? Image = null,
    /// <summary>Sin stock.</summary>
    bool IsOutOfStock = false,
    /// <summary>Vendible en la sede activa.</summary>
    bool CanSell = true,
    /// <summary>Detalle de stock de las otras sedes.</summary>
    string? OtherLocationsNote = null,
    /// <summary>Sede de donde traer el stock insuficiente de la sede activa.</summary>
    Guid? BringFromLocationId = null)
{
    /// <summary>Faltante a traer de otra sede antes de vender.</summary>
    public bool CanBring => BringFromLocationId is not null;
}
