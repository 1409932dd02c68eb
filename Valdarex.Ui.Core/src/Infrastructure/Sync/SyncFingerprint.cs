/*
 * Builds, for each synchronized table, a row count and a lowercase hex SHA-256 over sorted text
 * rows, and can return one table's rows keyed for comparison. ComputeAsync walks the travelling
 * entity types, closes the generic ReadRowsAsync over each by reflection and summarizes the rows.
 * RolePermission gets its own reader keyed by permission key. Every other table goes through
 * ReadTableAsync, which projects the columns chosen by a per-type Plan (cached statically) and
 * renders each value with Format, so equal data gives identical text on both installations.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Sync;
using Valdarex.Sync.Protocol;
using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public sealed class SyncFingerprint
{
    private readonly ValdarexDbContext _db;

    public SyncFingerprint(ValdarexDbContext db) => _db = db;

    /// <summary>
    /// Tables are read one after another on the same context. The result is ordered ordinally by
    /// entity name so two installations' lists line up entry by entry.
    /// </summary>
    public async Task<IReadOnlyList<SyncTableFingerprint>> ComputeAsync(CancellationToken ct = default)
    {
        var result = new List<SyncTableFingerprint>();
        foreach (var type in TravellingTypes())
        {
            // The entity type is only known at runtime, so the generic reader is closed with
            // MakeGenericMethod and its returned object is cast back to the task type.
            var rows = await (Task<List<string>>)ReadMethod.MakeGenericMethod(type).Invoke(this, [ct])!;
            result.Add(Summarize(type.Name, rows));
        }

        // RolePermission is filtered out of TravellingTypes and added here from its own query.
        result.Add(Summarize("RolePermission", await ReadRolePermissionsAsync(ct)));
        return result.OrderBy(t => t.EntityType, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Keeps non-owned types in a "Valdarex." namespace that derive from SyncableEntity or appear in
    /// one of the SyncCoverage sets. They are ordered by name, so reads run in a fixed order.
    /// </summary>
    private IEnumerable<Type> TravellingTypes() => _db.Model.GetEntityTypes()
        .Where(e => !e.IsOwned())
        .Select(e => e.ClrType)
        .Where(t => t != typeof(RolePermission) && (t.Namespace?.StartsWith("Valdarex.", StringComparison.Ordinal) ?? false))
        .Where(t => typeof(SyncableEntity).IsAssignableFrom(t)
                 || SyncCoverage.RowEvents.Contains(t)
                 || SyncCoverage.AppendOnly.Contains(t)
                 || SyncCoverage.InsideAggregate.Contains(t))
        .OrderBy(t => t.Name, StringComparer.Ordinal);

    private static SyncTableFingerprint Summarize(string entityType, List<string> rows)
    {
        // Sorts the caller's list in place, so the digest does not depend on the order the
        // database returns rows.
        rows.Sort(StringComparer.Ordinal);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var row in rows)
        {
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(row));
            // A newline after each row keeps row boundaries in the hash, so ["a","b"] and ["ab"]
            // differ. For example, ["b","a"] hashes "a\nb\n".
            hash.AppendData("\n"u8);
        }
        return new SyncTableFingerprint(entityType, rows.Count, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>
    /// A row becomes key, "=&gt;", then the values joined by '|'. Key "5" with values "3:abc" and
    /// "~" gives "5=&gt;3:abc|~".
    /// </summary>
    private async Task<List<string>> ReadRowsAsync<T>(CancellationToken ct) where T : class
        => (await ReadTableAsync<T>(ct)).Rows.Select(r => r.Key + "=>" + string.Join('|', r.Values)).ToList();

    /// <summary>
    /// Returns null when the name matches no travelling type, RolePermission included, since that
    /// type is excluded there. Names are compared case-sensitively.
    /// </summary>
    public async Task<SyncTableRows?> ComputeRowsAsync(string entityType, CancellationToken ct = default)
    {
        var type = TravellingTypes().FirstOrDefault(t => t.Name == entityType);
        if (type is null) return null;
        var task = (Task)TableMethod.MakeGenericMethod(type).Invoke(this, [ct])!;
        await task;
        // The task's result type is only known at runtime, so Result is read by reflection and
        // cast to ReadTableAsync's tuple shape.
        var (columns, rows) = ((string[] Columns, List<(string Key, string[] Values)> Rows))
            task.GetType().GetProperty("Result")!.GetValue(task)!;
        return new SyncTableRows(entityType, columns,
            rows.OrderBy(r => r.Key, StringComparer.Ordinal)
                .Select(r => new SyncRowLine(r.Key, r.Values))
                .ToList());
    }

    private async Task<(string[] Columns, List<(string Key, string[] Values)> Rows)> ReadTableAsync<T>(CancellationToken ct) where T : class
    {
        // Plans are cached per CLR type in a static dictionary shared by all instances, so
        // BuildPlan runs against the model of whichever context first asks.
        var plan = Plans.GetOrAdd(typeof(T), _ => BuildPlan(typeof(T)));

        // Only the filter named "SoftDelete" is ignored, so soft-deleted rows are counted. Other
        // query filters still apply.
        IQueryable<T> query = _db.Set<T>().AsNoTracking().IgnoreQueryFilters(["SoftDelete"]);
        // Settings with Device scope never leave this installation, so they are left out of both
        // the fingerprint and the row listing.
        if (typeof(T) == typeof(Setting))
            query = (IQueryable<T>)(object)((IQueryable<Setting>)(object)query).Where(s => s.Scope != SettingScope.Device);

        var columnNames = plan.KeyColumns.Concat(plan.ValueColumns).ToArray();
        var types = plan.KeyTypes.Concat(plan.ValueTypes).ToArray();
        var e = System.Linq.Expressions.Expression.Parameter(typeof(T), "e");
        var property = typeof(EF).GetMethod(nameof(EF.Property))!;
        // Builds e => new object[] { (object)EF.Property<Ti>(e, "namei"), ... } so EF selects just
        // the planned columns. Key columns come first, and their indices line up with the types
        // array.
        var items = columnNames.Select((name, i) => System.Linq.Expressions.Expression.Convert(
            System.Linq.Expressions.Expression.Call(
                property.MakeGenericMethod(types[i]), e, System.Linq.Expressions.Expression.Constant(name)), typeof(object)));
        var selector = System.Linq.Expressions.Expression.Lambda<Func<T, object?[]>>(
            System.Linq.Expressions.Expression.NewArrayInit(typeof(object), items), e);
        var rows = await query.Select(selector).ToListAsync(ct);

        var keyCount = plan.KeyColumns.Length;
        // The first keyCount values form the key joined by '|'. A ProductPrice with ProductId 7
        // and CurrencyId 2 gets key "7|2". Only the value column names are returned.
        return (plan.ValueColumns, rows.Select(r => (
            string.Join('|', r.Take(keyCount).Select(Format)),
            r.Skip(keyCount).Select(Format).ToArray())).ToList());
    }

    /// <summary>
    /// Strings are length-prefixed, so "a|b" becomes "3:a|b" and cannot be confused with a
    /// separator or with "~" for null. Local DateTimes are converted to UTC, then written as
    /// ticks/10000, whole milliseconds. Dividing a decimal by that 1 drops trailing zeros, so 1.50m
    /// becomes "1.5". Enums are written as their integer value.
    /// </summary>
    internal static string Format(object? value) => value switch
    {
        null => "~",
        string s => s.Length.ToString(CultureInfo.InvariantCulture) + ":" + s,
        DateTime d => ((d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).Ticks / 10000L)
            .ToString(CultureInfo.InvariantCulture),
        decimal m => (m / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture),
        double f => f.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        Guid g => g.ToString("D"),
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    // Entidades cuya clave de cruce no es su Id (el Id no se compara): se casan por clave natural.
    private static readonly Dictionary<Type, string[]> NaturalKeys = new()
    {
        [typeof(ExchangeRate)] = [nameof(ExchangeRate.CurrencyId), nameof(ExchangeRate.BaseCurrencyId)],
        [typeof(Setting)] = [nameof(Setting.Group), nameof(Setting.Name), nameof(Setting.Scope), nameof(Setting.ScopeId)],
        [typeof(ProductPrice)] = [nameof(ProductPrice.ProductId), nameof(ProductPrice.CurrencyId)],
        [typeof(ProductImage)] = [nameof(ProductImage.ProductId)],
        [typeof(ProductPackImage)] = [nameof(ProductPackImage.PackId)],
        [typeof(LotOrigin)] = [nameof(LotOrigin.LotId), nameof(LotOrigin.PackageItemId)],
        [typeof(PackageTotal)] = [nameof(PackageTotal.PackageId), nameof(PackageTotal.CurrencyId)],
        [typeof(CostSheetExpenseRow)] = [nameof(CostSheetExpenseRow.ExpenseCategoryId)],
        [typeof(CostSheetTagLink)] = [nameof(CostSheetTagLink.CostSheetId), nameof(CostSheetTagLink.TagId)],
        [typeof(UserRole)] = [nameof(UserRole.UserId), nameof(UserRole.RoleId)],
    };

    /// <summary>
    /// Columns listed here are dropped from the plan even when they travel.
    /// </summary>
    private static readonly HashSet<(Type Type, string Column)> Excluded =
    [
        (typeof(LotMovement), nameof(LotMovement.ResultingStock)),
    ];

    private static readonly ConcurrentDictionary<Type, Plan> Plans = new();

    /// <summary>
    /// Resolved once via nameof, so renaming either reader keeps these lookups valid.
    /// </summary>
    private static readonly MethodInfo ReadMethod = typeof(SyncFingerprint)
        .GetMethod(nameof(ReadRowsAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly MethodInfo TableMethod = typeof(SyncFingerprint)
        .GetMethod(nameof(ReadTableAsync), BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Parallel arrays: each type gives the generic argument of EF.Property for the column name at
    /// the same index.
    /// </summary>
    private sealed record Plan(string[] KeyColumns, Type[] KeyTypes, string[] ValueColumns, Type[] ValueTypes);

    /// <summary>
    /// Filas de RolePermission de los roles que no son de sistema, cruzadas con la clave de su permiso.
    /// </summary>
    private async Task<List<string>> ReadRolePermissionsAsync(CancellationToken ct)
    {
        // Stays an unexecuted query and is composed into the grant query as a subquery.
        // Soft-deleted non-system roles are still included.
        var customRoles = _db.Set<Role>().IgnoreQueryFilters(["SoftDelete"])
            .Where(r => !r.IsSystem).Select(r => r.Id);
        var grants = await _db.Set<RolePermission>().AsNoTracking()
            .Join(_db.Set<Permission>().AsNoTracking(), rp => rp.PermissionId, p => p.Id, (rp, p) => new { rp, p })
            .Where(x => customRoles.Contains(x.rp.RoleId))
            .Select(x => new { x.rp.RoleId, x.p.Key })
            .ToListAsync(ct);
        // Keyed by role Id and permission key with an empty value part. A role formatted as "4"
        // with key "sales.view" gives "4|10:sales.view=>".
        return grants.Select(g => Format(g.RoleId) + "|" + Format(g.Key) + "=>").ToList();
    }

    /// <summary>
    /// Candidate columns are mapped, non-shadow, non-byte[] properties that SyncPayload lists for
    /// the type and that are not excluded. The key is Id unless NaturalKeys names other columns. A
    /// key name missing from the candidates throws InvalidOperationException.
    /// </summary>
    private Plan BuildPlan(Type type)
    {
        var entity = _db.Model.FindEntityType(type)!;
        var payload = SyncPayload.ColumnsOf(type);
        var columns = entity.GetProperties()
            .Where(p => !p.IsShadowProperty() && p.ClrType != typeof(byte[]) && payload.Contains(p.Name)
                        && !Excluded.Contains((type, p.Name)))
            .ToList();

        var natural = NaturalKeys.TryGetValue(type, out var keys);
        var keyNames = natural ? keys! : [nameof(SyncableEntity.Id)];
        var keyColumns = keyNames.Select(n => columns.FirstOrDefault(c => c.Name == n)
            ?? throw new InvalidOperationException($"{type.Name}.{n} is not a column that travels."))
            .ToList();
        // For natural-key types Id is neither key nor value, so rows that differ only in Id
        // compare equal.
        var valueColumns = columns.Where(c => !keyNames.Contains(c.Name) && (!natural || c.Name != nameof(SyncableEntity.Id))).ToList();

        return new Plan(keyColumns.Select(c => c.Name).ToArray(), keyColumns.Select(c => c.ClrType).ToArray(),
            valueColumns.Select(c => c.Name).ToArray(), valueColumns.Select(c => c.ClrType).ToArray());
    }
}
