using Valdarex.Inventory.Enums;

namespace Valdarex.Ui.Core.Views.Movements;

/// <summary>Un valor posible del selector "Tipo" del filtro de movimientos. Value == null significa "todos los tipos".</summary>
public record MovementTypeOption(LotMovementType? Value, string Label);
