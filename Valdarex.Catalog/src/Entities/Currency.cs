using Valdarex.Sync;

namespace Valdarex.Catalog.Entities;

/// <summary>
/// A currency the business prices and takes payment in. One per organization is the base
/// currency; exchange rates turn the others into it.
/// </summary>
public class Currency : SyncableEntity
{
    /// <summary>ISO-style code, unique within an organization (CUP, USD).</summary>
    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Symbol { get; set; } = string.Empty;

    public int Decimals { get; set; } = 2;

    /// <summary>The organization's base currency (at most one).</summary>
    public bool IsBase { get; set; }

    public bool Active { get; set; } = true;

    /// <summary>Position in currency lists.</summary>
    public int Order { get; set; }

    /// <summary>Whether the POS takes this currency by transfer as well as in cash.</summary>
    public bool AllowsTransfer { get; set; }
}
