namespace Valdarex.Inventory.Abstractions;

using Valdarex.Inventory.Enums;

/// <summary>Plan-based per-kind location caps. Null = unlimited.</summary>
public interface ILocationPlan { int? LimitOf(LocationKind kind); }
