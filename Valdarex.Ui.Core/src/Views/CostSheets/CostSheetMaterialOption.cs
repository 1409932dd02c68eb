using System;
using System.Linq;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Entities;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Opción de insumo para una línea del Modo Hoja. El costo unitario ya está en
/// la unidad base del insumo y en la moneda viva del catálogo.
/// </summary>
public class CostSheetMaterialOption
{
    public CostSheetMaterialOption(Guid id, string name, bool isSupply, decimal unitCost, Guid currencyId, string currencyCode, Guid? unitOfMeasureId = null)
    {
        Id = id;
        Name = name;
        IsSupply = isSupply;
        UnitCost = unitCost;
        CurrencyId = currencyId;
        CurrencyCode = currencyCode;
        UnitOfMeasureId = unitOfMeasureId;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsSupply { get; }
    public decimal UnitCost { get; }
    public Guid CurrencyId { get; }
    public string CurrencyCode { get; }
    public Guid? UnitOfMeasureId { get; }

    /// <summary>Entrada libre de la Hoja (“sin catálogo”), nunca pasa por BOM.</summary>
    public bool IsSheetOnly { get; init; }

    /// <summary>Ficha propia que se comprueba antes de usar este componente.</summary>
    public Guid? ComponentSheetId { get; set; }

    public int SheetVersion { get; set; }
    public string? DisabledReason { get; set; }

    public bool IsDisabled => DisabledReason != null;

    /// <summary>Marca opcional que se añade al título del ComboBox.</summary>
    public string? Badge { get; set; }

    // Título ampliado del ComboBox: “Nombre · costo · marca”, con la
    // razón de la desactivación cuando hay una.
    public string Label => string.Concat(
        UnitCost > 0 ? $"{Name} · {UnitCost:N2} {CurrencyCode}" : Name,
        Badge is { Length: > 0 } badge ? " · " + badge : string.Empty,
        DisabledReason is { Length: > 0 } ? $" - {DisabledReason}" : string.Empty);
}
