using Valdarex.Sync;

namespace Valdarex.POS.Entities;

public class ExpenseCategory : SyncableEntity
{
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
}
