/*
 * Classifies every entity type into one sync kind and fails loudly on any type that has no
 * classification. KindOf first checks the SyncableEntity base class and then four explicit lists
 * in a fixed order; IsRowType and IsAggregateCollection answer narrower questions from the same
 * data. DeriveId gives entities without a natural GUID an identifier that every node computes
 * identically from the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// The synchronization strategy of every database entity — not the log's vocabulary of
/// actions (<see cref="SyncAction"/>), which is a property of the events and stays where
/// it is. Two conventions classify the bulk of the model:
///
/// <list type="bullet">
/// <item>Entities deriving from <see cref="SyncableEntity"/> travel as their create/
/// update/delete rows — they are aggregate roots with independent lifecycles.</item>
/// <item>Everything <b>reachable through the navigations of one of those roots</b>
/// travels inside it as part of a snapshot, captured on the server and installed
/// wholesale on the receiving side — a sale carries its lines and payments, a cost
/// sheet its lines and rates. Mechanically the travel is the payload of the
/// same update event, so one ordering guarantee covers root and children: a payment
/// never lands without its sale. Explicit and override-less.</item>
/// </list>
///
/// The remainder is classified explicitly below, each entry carrying its reason; a
/// conforming model has no unclassified entity. The point is to know BEFORE a feature
/// ships that a change will travel — coverage surfaced, never inferred from reading CRUD
/// code. <see cref="KindOf"/> fails the moment an entity appears without a decision.
/// </summary>
public static class SyncCoverage
{
    /// Mutable reference data travelling as create/update/delete rows on its own merit —
    /// rates, settings, prices and images are rows edited independently rather than
    /// aggregates sold with a parent.
    public static readonly IReadOnlyList<Type> RowEvents = new List<Type>
    {
        typeof(ExchangeRate), typeof(Setting),
        typeof(ProductPrice), typeof(ProductImage), typeof(ProductPackImage),
        typeof(LotOrigin), typeof(PackageItem), typeof(PackageTotal),
        typeof(PackageExpense), typeof(ShiftCashCount), typeof(Cancellation),
        typeof(StockTransferLine), typeof(StockCountLine),
        typeof(StockWriteOffLine), typeof(StockProductionLine),
        // A user's role grants travel as their own rows, tied to the user upsert
        // alongside the role assignment.
        typeof(UserRole), typeof(RolePermission),
        typeof(CostSheetExpenseRow), typeof(CostSheetTagLink)
    };

    /// Append-only facts travel on their own, one upsert per fact (Upsert<T> — NOT the
    /// TrackSaving default, which always attaches Update: one row never travels twice).
    /// The lot's fact stream: write-off movements are appended, movements are never
    /// edited, and two copies of the database must not tell different stories.
    public static readonly IReadOnlyList<Type> AppendOnly = new List<Type> { typeof(LotMovement) };

    /// Sold documents whose line items travel inside their aggregate root (the sale, the
    /// cost sheet), so they carry neither events of their own nor alarm: these are the
    /// types that must NEVER appear in ChangeLog either.
    public static readonly IReadOnlyList<Type> InsideAggregate = new List<Type>
    {
        typeof(SaleItem), typeof(SalePayment),
        typeof(CostSheetLine), typeof(CostSheetRate)
    };

    /// Entities deliberately excluded, each with the reason — an exclusion is a decision
    /// naming what happens to the data, never the absence of one.
    public static readonly IReadOnlyDictionary<Type, string> Local = new Dictionary<Type, string>
    {
        [typeof(ChangeLog)] = "The log itself: the events are what travels, not the table that holds them.",
        [typeof(Permission)] = "The permission catalog is code (PermissionKeys); PermissionCatalogSync imposes it on every node at launch. Its ids are minted per node, which is why the grants of a custom role travel by permission key."
    };

    /// <summary>
    /// Throws for any type that is not classified, so callers either get a decision or an
    /// exception, never a default.
    /// </summary>
    public static SyncKind KindOf(Type entity)
    {
        // Checked first, so a SyncableEntity subclass reports Event even if it were also listed
        // below; the lists are then matched by exact type, so a subclass of a listed type is not
        // covered by that entry.
        if (typeof(SyncableEntity).IsAssignableFrom(entity)) return SyncKind.Event;
        // Checked before RowEvents, so a type placed in both lists is treated as AppendOnly.
        if (AppendOnly.Contains(entity)) return SyncKind.AppendOnly;
        if (RowEvents.Contains(entity)) return SyncKind.RowEvent;
        if (InsideAggregate.Contains(entity)) return SyncKind.InsideAggregate;
        if (Local.ContainsKey(entity)) return SyncKind.Local;

        // The message names only the type, so an unlisted entity surfaces at the first
        // classification instead of silently not syncing.
        throw new InvalidOperationException(
            $"{entity.Name} is not classified in SyncCoverage.");
    }

    /// <summary>
    /// True for both row-travelling lists, and false for Event, InsideAggregate and Local types
    /// alike.
    /// </summary>
    public static bool IsRowType(Type entity) => RowEvents.Contains(entity) || AppendOnly.Contains(entity);

    /// <summary>Navigation collections that belong to an aggregate root — part of its
    /// snapshot, ordered and installed under its events. Every other collection
    /// navigation of a root is a relationship, not a child.</summary>
    internal static bool IsAggregateCollection(Type parent, string property) =>
        AggregateCollections.Contains((parent, property));

    /// <summary>
    /// Keys use nameof, so renaming one of these properties also updates the key here; tuple
    /// equality compares both the type and the property name.
    /// </summary>
    private static readonly HashSet<(Type Parent, string Property)> AggregateCollections =
    [
        (typeof(Sale), nameof(Sale.Items)),
        (typeof(Sale), nameof(Sale.Payments)),
        (typeof(CostSheet), nameof(CostSheet.Lines)),
        (typeof(CostSheet), nameof(CostSheet.Rates))
    ];

    /// <summary>Deterministic id for an entity that has no natural GUID (composite PK, or
    /// keyed for edition) — an MD5 over its canonical parts. Pure function of its inputs,
    /// so the same natural key yields the same id on every node.</summary>
    public static Guid DeriveId(string kind, params object[] parts)
    {
        // Parts are joined after the kind with a bar, using invariant formatting so the result is
        // the same on every machine: DeriveId("k", 3, 1.5) hashes "k|3|1.5" even under a locale
        // that writes 1,5.
        var canonical = kind + "|" + string.Join("|", parts.Select(p =>
            Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture)));
        // MD5 produces exactly 16 bytes, the length the Guid byte-array constructor requires, so
        // every input maps to a valid Guid.
        return new Guid(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(canonical)));
    }
}
