using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class CashRegister : SyncableEntity
{
    public Guid LocationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
}
