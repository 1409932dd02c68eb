/*
 * STAND-IN, not part of the product: the company sync server's answer to "verify". It describes
 * what the server holds for an organization table by table (the latest payload of each live row)
 * in the text form the devices fingerprint their own tables with: key "=>" values joined by '|',
 * strings length-prefixed, null as "~", dates as UTC milliseconds, numbers without trailing zeros,
 * booleans as 1/0; rows sorted ordinally and hashed with SHA-256. Only the payload is known here,
 * not the devices' database model: columns are the payload's scalar properties less navigations
 * and the derived values listed below, so another property a device serializes but does not store
 * makes that table read as different.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdarex.Sync.Protocol;

namespace Valdarex.Stubs.SyncServer;

public static class TableFingerprints
{
    /// <summary>Tables whose rows are matched by other columns than their Id.</summary>
    private static readonly Dictionary<string, string[]> NaturalKeys = new(StringComparer.Ordinal)
    {
        ["ExchangeRate"] = ["CurrencyId", "BaseCurrencyId"],
        ["Setting"] = ["Group", "Name", "Scope", "ScopeId"],
        ["ProductPrice"] = ["ProductId", "CurrencyId"],
        ["ProductImage"] = ["ProductId"],
        ["ProductPackImage"] = ["PackId"],
        ["LotOrigin"] = ["LotId", "PackageItemId"],
        ["PackageTotal"] = ["PackageId", "CurrencyId"],
        ["CostSheetExpenseRow"] = ["ExpenseCategoryId"],
        ["CostSheetTagLink"] = ["CostSheetId", "TagId"],
        ["UserRole"] = ["UserId", "RoleId"],
    };

    /// <summary>
    /// Properties that travel but are not columns of the devices' tables, or are not compared:
    /// values worked out from other properties, and picture bytes.
    /// </summary>
    private static readonly HashSet<(string, string)> Excluded =
    [
        ("LotMovement", "ResultingStock"),
        ("ProductImage", "Bytes"),
        ("ProductImage", "ThumbnailBytes"),
        ("Product", "IsPack"),
        ("Product", "HoldsStock"),
        ("UnitOfMeasure", "IsComposite"),
        ("UnitOfMeasure", "HasFixedFactor"),
        ("EmailDomain", "Name"),
        ("WriteOffReason", "IsSystem"),
        ("StockProduction", "IsCancelled"),
        ("StockWriteOff", "IsCancelled"),
        ("JobPosition", "HourlyWage"),
        ("CostSheet", "IsDraft"),
        ("CostSheet", "IsComplement"),
        ("CostSheet", "IsExpenses"),
        ("CostSheet", "IsBaseOnly"),
        ("PackageItem", "BaseQuantity"),
        ("PackageItem", "UnitPurchaseCost"),
    ];

    public static SyncVerifyResponse Verify(SyncStore store, Guid organizationId)
    {
        var types = store.StateAsOf(organizationId, long.MaxValue).Select(t => t.Type).ToList();
        var tables = types
            .Select(type => Rows(store, organizationId, type))
            .Select(t => Summarize(t.EntityType, t.Rows.Select(r => r.Key + "=>" + string.Join('|', r.Values)).ToList()))
            .OrderBy(t => t.EntityType, StringComparer.Ordinal)
            .ToList();
        return new SyncVerifyResponse { Tables = tables, LastSequence = store.LastSequence(organizationId) };
    }

    public static SyncTableRows Rows(SyncStore store, Guid organizationId, string entityType)
    {
        var payloads = store.LivePayloads(organizationId, entityType);
        if (entityType == "RolePermission")
            return RolePermissionRows(store, organizationId, payloads);

        var natural = NaturalKeys.TryGetValue(entityType, out var keys);
        var keyNames = natural ? keys! : ["Id"];
        var names = payloads.SelectMany(p => p.EnumerateObject()).Select(p => Pascal(p.Name)).ToHashSet(StringComparer.Ordinal);
        var columns = payloads
            .SelectMany(p => p.EnumerateObject())
            .Where(p => p.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            .Select(p => Pascal(p.Name))
            // A null reference beside its own key column (Currency beside CurrencyId) is a
            // navigation, not a column; IsDeleted is worked out from DeletedAt.
            .Where(n => !names.Contains(n + "Id") && n != "IsDeleted")
            .Where(n => !keyNames.Contains(n) && !(natural && n == "Id") && !Excluded.Contains((entityType, n)))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();

        // With a natural key the last row of each key stands, as it does on a device.
        var rows = new Dictionary<string, string?[]>(StringComparer.Ordinal);
        foreach (var payload in payloads)
        {
            var key = string.Join('|', keyNames.Select(k => Format(Value(payload, k))));
            rows[key] = columns.Select(c => (string?)Format(Value(payload, c))).ToArray();
        }
        return new SyncTableRows(entityType, columns,
            rows.OrderBy(r => r.Key, StringComparer.Ordinal).Select(r => new SyncRowLine(r.Key, r.Value)).ToList());
    }

    /// <summary>Grants of the roles that are not built in, keyed by role and permission key.</summary>
    private static SyncTableRows RolePermissionRows(SyncStore store, Guid organizationId, IReadOnlyList<JsonElement> grants)
    {
        var systemRoles = store.LivePayloads(organizationId, "Role")
            .Where(r => Value(r, "IsSystem") is { ValueKind: JsonValueKind.True })
            .Select(r => Format(Value(r, "Id")))
            .ToHashSet(StringComparer.Ordinal);
        var rows = grants
            .Select(g => Format(Value(g, "RoleId")) + "|" + Format(Value(g, "PermissionKey")))
            .Where(k => !systemRoles.Contains(k[..k.IndexOf('|')]))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(k => new SyncRowLine(k, []))
            .ToList();
        return new SyncTableRows("RolePermission", [], rows);
    }

    private static SyncTableFingerprint Summarize(string entityType, List<string> rows)
    {
        rows.Sort(StringComparer.Ordinal);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var row in rows)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(row));
            hash.AppendData("\n"u8);
        }
        return new SyncTableFingerprint(entityType, rows.Count, Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant());
    }

    /// <summary>A payload property by its name, whatever the case the device wrote it in.</summary>
    private static JsonElement? Value(JsonElement payload, string name)
    {
        foreach (var property in payload.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value;
        return null;
    }

    private static string Pascal(string name) => name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];

    private static string Format(JsonElement? value)
    {
        if (value is not { } v) return "~";
        switch (v.ValueKind)
        {
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                return "~";
            case JsonValueKind.True:
                return "1";
            case JsonValueKind.False:
                return "0";
            case JsonValueKind.Number:
                return decimal.TryParse(v.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                    ? (m / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture)
                    : v.GetRawText();
            case JsonValueKind.String:
                var s = v.GetString()!;
                if (Guid.TryParseExact(s, "D", out var g)) return g.ToString("D");
                if (s.Length > 10 && s[10] == 'T'
                    && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d))
                    return ((d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d).Ticks / 10000L).ToString(CultureInfo.InvariantCulture);
                if (s.Length == 10 && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    return day.ToString(null, CultureInfo.InvariantCulture);
                return s.Length.ToString(CultureInfo.InvariantCulture) + ":" + s;
            default:
                return v.GetRawText();
        }
    }
}
