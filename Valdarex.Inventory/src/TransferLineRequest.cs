using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;

namespace Valdarex.Inventory;

/// <summary>One line a transfer is asked for: some units of one lot.</summary>
public readonly record struct TransferLineRequest(Guid LotId, decimal Quantity);
