using Valdarex.Inventory.Enums;

namespace Valdarex.Ui.Core.Views.Movements;

public record MovementRow(
    DateTime CreatedAt, LotMovementType Type, string TypeLabel,
    string ProductName, string LotCode,
    decimal Quantity, decimal ResultingStock, string UserName,
    string Note, string LocationName = "", Guid? TransferId = null)
{
    // Nota a mostrar: ubicación + nota que escribió el usuario
    public string DisplayNote =>
        LocationName.Length == 0     ? (Note ?? "")
        : string.IsNullOrEmpty(Note) ? LocationName
        : $"{LocationName} · {Note}";

    // ¿Es parte de una transferencia entre bodegas?
    public bool IsTransfer => TransferId != null;
}
