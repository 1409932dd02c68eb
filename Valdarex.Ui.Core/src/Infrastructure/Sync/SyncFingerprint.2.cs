/*
 * Fingerprints the synced tables of the database, producing a row count and a SHA-256 hash for
 * each table. ComputeAsync picks entity types from the EF model and calls the generic
 * ReadRowsAsync for each one through reflection. It then adds role permissions, which come from a
 * hand-written join. Each table's columns come from a per-type Plan that splits them into key
 * columns and value columns. Every row becomes a "key=>value" string built with Format, and
 * Summarize sorts those strings before hashing, so the order the database returns rows in does not
 * change the fingerprint.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
namespace Valdarex.Ui.Core.Infrastructure.Sync;
public sealed class SyncFingerprint
{
    /// <summary>
    /// Types listed here are keyed by these columns instead of Id, and BuildPlan drops their Id
    /// from the value columns. Two rows with different Ids but the same natural key and values
    /// therefore produce the same row string. Each name must be a travelling column, or BuildPlan
    /// throws.
    /// </summary>
    private static readonly Dictionary<Type, string[]> NaturalKeys = new()
    {
        [typeof(Catalog.Entities.ExchangeRate)] = new[] { "CurrencyId", "BaseCurrencyId" },
        [typeof(Catalog.Entities.Setting)]       = new[] { "Group", "Name", "Scope", "ScopeId" },
        [typeof(Catalog.Entities.ProductPrice)]  = new[] { "ProductId", "CurrencyId" },
        [typeof(Catalog.Entities.ProductImage)]  = new[] { "ProductId" },
        [typeof(Purchasing.Entities.LotOrigin)]  = new[] { "LotId", "PackageItemId" },
        [typeof(Purchasing.Entities.PackageTotal)] = new[] { "PackageId", "CurrencyId" },
        [typeof(Recipes.Entities.CostSheetExpenseRow)] = new[] { "ExpenseCategoryId" },
        [typeof(Recipes.Entities.CostSheetTagLink)]    = new[] { "CostSheetId", "TagId" },
        [typeof(Auth.Entities.UserRole)]               = new[] { "UserId", "RoleId" },
    };

    /// <summary>
    /// Pairs of type and column that are never read or hashed, even when SyncPayload lists the
    /// column.
    /// </summary>
    private static readonly HashSet<(Type Type, string Column)> Excluded = new()
    {
        (typeof(Inventory.Entities.LotMovement), "ResultingStock"),
    };

    /// <summary>
    /// Static cache, so a type's Plan is built from the model once per process and then shared by
    /// every instance.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Plan> Plans = new();
    /// <summary>
    /// Open generic definition of the private ReadRowsAsync, closed over each runtime entity type
    /// in ComputeAsync.
    /// </summary>
    private static readonly MethodInfo ReadMethod =
        typeof(SyncFingerprint).GetMethod(nameof(ReadRowsAsync), BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly ValdarexDbContext db;
    public SyncFingerprint(ValdarexDbContext db) { this.db = db; }

    // --------------------------------------------------------------------
    // perimeter
    // --------------------------------------------------------------------

    public async Task<IReadOnlyList<SyncTableFingerprint>> ComputeAsync(CancellationToken ct = default)
    {
        var result = new List<SyncTableFingerprint>();

        foreach (var type in TravellingTypes())
        {
            var rows = await (Task<List<string>>)ReadMethod.MakeGenericMethod(type)
                .Invoke(this, new object[] { ct })!;
            result.Add(Summarize(type.Name, rows));
        }

        // RolePermission is filtered out of TravellingTypes, so this is the only place it gets
        // added.
        result.Add(Summarize(nameof(Auth.Entities.RolePermission), await ReadRolePermissionsAsync(ct)));

        // Ordinal ordering keeps the list order stable whatever order the model yields types in.
        return result.OrderBy(t => t.EntityType, StringComparer.Ordinal).ToList();
    }

    // --------------------------------------------------------------------
    // the types compared
    // --------------------------------------------------------------------

    private IEnumerable<Type> TravellingTypes() =>
        db.Model.GetEntityTypes()
            .Where(e => !e.IsOwned())
            .Select(e => e.ClrType)
            .Where(t => t != typeof(Auth.Entities.RolePermission)) // read by hand below
            .Where(t => t.Namespace?.StartsWith("Valdarex.", StringComparison.Ordinal) == true)
            .Where(t => typeof(Valdarex.Sync.SyncableEntity).IsAssignableFrom(t)
                     || SyncCoverage.RowEvents.Contains(t)
                     || SyncCoverage.AppendOnly.Contains(t)
                     || SyncCoverage.InsideAggregate.Contains(t))
            .OrderBy(t => t.Name, StringComparer.Ordinal);

    // --------------------------------------------------------------------
    // summarizing one table
    // --------------------------------------------------------------------

    private static SyncTableFingerprint Summarize(string entityType, List<string> rows)
    {
        // Sorts the caller's list in place, which makes the hash depend only on the set of rows.
        rows.Sort(StringComparer.Ordinal);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var row in rows)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(row));
            // The terminator keeps row boundaries apart: two rows "ab","c" and one row "abc" would
            // otherwise append identical bytes.
            hash.AppendData("\n"u8);
        }
        // The digest is 32 bytes, written as 64 lower-case hex characters. An empty table gives a
        // count of 0 and the hash of empty input.
        return new SyncTableFingerprint(entityType, rows.Count, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    // --------------------------------------------------------------------
    // reading one table, generically
    // --------------------------------------------------------------------

    private async Task<List<string>> ReadRowsAsync<T>(CancellationToken ct) where T : class
    {
        var plan = Plans.GetOrAdd(typeof(T), _ => BuildPlan(typeof(T)));

        // Only the filter named "SoftDelete" is ignored, so soft-deleted rows are fingerprinted
        // too.
        IQueryable<T> query = db.Set<T>().AsNoTracking().IgnoreQueryFilters(["SoftDelete"]);

        // Settings of this scope never travel, so both sides leave them out.
        if (typeof(T) == typeof(Catalog.Entities.Setting))
            query = (IQueryable<T>)(object)((IQueryable<Catalog.Entities.Setting>)(object)query).Where(s => s.Scope != Valdarex.Sync.Protocol.BackupPackage.SettingScope.Local);

        // Key columns come first, so the first keyCount entries of each projected array are the
        // key. The types array stays index-aligned with the names.
        var columns = plan.KeyColumns.Concat(plan.ValueColumns).ToArray();
        var types = plan.KeyTypes.Concat(plan.ValueTypes).ToArray();

        var param = Expression.Parameter(typeof(T), "e");
        // EF.Property reads each column by name inside the translated query, and the generic
        // argument is taken from the Plan's CLR types.
        var property = typeof(EF).GetMethod(nameof(EF.Property))!;

        var elements = columns.Select((name, i) =>
            (Expression)Expression.Convert(
                Expression.Call(property.MakeGenericMethod(types[i]), param, Expression.Constant(name)),
                typeof(object)));

        // The result is e => new object[] { (object)EF.Property<T0>(e, "A"), ... }, with each
        // element boxed so a single object[] can hold mixed column types.
        var projection = Expression.Lambda<Func<T, object[]>>(Expression.NewArrayInit(typeof(object), elements), param);

        var rows = await query.Select(projection).ToListAsync(ct);

        var keyCount = plan.KeyColumns.Length;
        // Format writes null as "~", a string with a length prefix ("abc" becomes "3:abc") and a
        // bool as 1 or 0. A Guid key with value columns "abc" and true gives "<guid>=>3:abc|1".
        return rows.Select(r =>
            string.Join('|', r.Take(keyCount).Select(Format)) + "=>" +
            string.Join('|', r.Skip(keyCount).Select(Format))).ToList();
    }

    // Permissions of custom roles, by role id and permission key; the role's name is not hashed.
    private async Task<List<string>> ReadRolePermissionsAsync(CancellationToken ct)
    {
        // This is left as a query, not materialized, so EF composes it into the join below as a
        // subquery. Soft-deleted custom roles still count.
        var customRoles = db.Set<Auth.Entities.Role>().IgnoreQueryFilters(["SoftDelete"])
            .Where(r => !r.IsSystem)
            .Select(r => r.Id);

        var links = await db.Set<Auth.Entities.RolePermission>().AsNoTracking()
            .Join(db.Set<Auth.Entities.Permission>().AsNoTracking(),
                  rp => rp.PermissionId, p => p.Id, (rp, p) => new { rp, p })
            .Where(x => customRoles.Contains(x.rp.RoleId))
            .Select(x => new { x.rp.RoleId, x.p.Key })
            .ToListAsync(ct);

        // Each row is key only, role id and permission key, so the value side after "=>" is empty.
        return links.Select(x => Format(x.RoleId) + "|" + Format(x.Key) + "=>").ToList();
    }

    private Plan BuildPlan(Type type)
    {
        // The null-forgiving operator relies on the type coming from the model's own entity types.
        var entityType = db.Model.FindEntityType(type)!;
        var payload = SyncPayload.ColumnsOf(type);

        // Skips shadow properties, byte-array columns, columns outside the sync payload and pairs
        // listed in Excluded.
        var columns = entityType.GetProperties()
            .Where(p => !p.IsShadowProperty()
                     && p.ClrType != typeof(byte[])
                     && payload.Contains(p.Name)
                     && !Excluded.Contains((type, p.Name)))
            .ToList();

        var natural = NaturalKeys.TryGetValue(type, out var nk);
        var keyNames = natural ? nk! : new[] { "Id" };

        // Keeps key columns in the listed order. A key name missing from the travelling columns
        // throws InvalidOperationException.
        var key = keyNames.Select(n => columns.FirstOrDefault(c => c.Name == n)
            ?? throw new InvalidOperationException($"{type.Name}.{n} is not a column that travels.")).ToList();

        // For naturally keyed types, Id lands in neither list. For other types, Id is already
        // excluded as a key name.
        var value = columns.Where(c => !keyNames.Contains(c.Name) && (!natural || c.Name != "Id")).ToList();

        return new Plan(
            key.Select(c => c.Name).ToArray(), key.Select(c => c.ClrType).ToArray(),
            value.Select(c => c.Name).ToArray(), value.Select(c => c.ClrType).ToArray());
    }

    // --------------------------------------------------------------------
    // formatting
    // --------------------------------------------------------------------

    internal static string Format(object? value) => value switch
    {
        null => "~",
        string s => s.Length.ToString(CultureInfo.InvariantCulture) + ":" + s,
        DateTime d => ((d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).Ticks / TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture),
        decimal d => (d / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        Guid g => g.ToString("D"),
        System.Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Parallel arrays in which names and CLR types share indexes.
    /// </summary>
    private sealed record Plan(string[] KeyColumns, Type[] KeyTypes, string[] ValueColumns, Type[] ValueTypes);
}
