using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valdarex.Licensing;

// GrantKind and GrantDefinition below repeat GrantKind.cs and GrantDefinition.cs, which the
// build takes (GrantCatalogue and the screens use their shape); this file brings GrantSet.
#if GRANTS_OWN_DEFINITIONS
/// <summary>What kind of grant a catalogue entry is.</summary>
public enum GrantKind
{
    /// <summary>Either on or off – the key is in the grant map or it is not.</summary>
    Feature,
    /// <summary>A number, such as how many devices may be registered.</summary>
    Limit,
}

/// <summary>
/// One entry in the catalogue of possible grants. The catalogue is where a key gets its meaning.
/// </summary>
/// <param name="Key">The key the token carries.</param>
/// <param name="Name">Readable name.</param>
/// <param name="Kind">Whether it is switched on or off, or has a number.</param>
/// <param name="Description">What it unlocks, in plain language.</param>
/// <param name="Default">For a limit: the number used when the grant map does not say otherwise. Unused for features.</param>
/// <param name="LiftedBy">For a limit: the feature that means "no limit" when it is on.</param>
/// <param name="Group">For a limit: a series sold in tiers shares this name.</param>
public sealed record GrantDefinition(
    string Key,
    string Name,
    GrantKind Kind,
    string Description,
    int? Default = null,
    string? LiftedBy = null,
    string? Group = null);
#endif

/// <summary>
/// What a licence switches on: a map from grant key to value. A feature is stored as 1; a limit
/// carries its number, or null for "unlimited".
///
/// <see cref="FromToken"/> reads a token's feature list and its grant map together, and
/// <see cref="Problem"/> reports what is wrong with a set.
/// </summary>
public sealed class GrantSet
{
    private readonly Dictionary<string, int?> _map;

    private GrantSet(Dictionary<string, int?> map) => _map = map;

    /// <summary>Whether the catalogue lists the key as a limit.</summary>
    private static bool IsLimit(string key) => GrantCatalogue.Find(key)?.Kind == GrantKind.Limit;

    /// <summary>Empty: switches nothing on and lifts nothing.</summary>
    public static readonly GrantSet Empty = new(new Dictionary<string, int?>());

    /// <summary>The map itself, for a caller that needs to see which keys are present rather than only ask about one.</summary>
    public IReadOnlyDictionary<string, int?> Map => _map;

    /// <summary>
    /// The feature keys, in the catalogue's order, followed by any keys the catalogue does not know.
    /// </summary>
    public IReadOnlyList<string> FeatureKeys
    {
        get
        {
            // An unknown key is not dropped: it is listed after the catalogue's features, in key order.
            var keys = new List<string>(GrantCatalogue.Features.Select(g => g.Key).Where(_map.ContainsKey));
            keys.AddRange(_map.Keys.Where(k => GrantCatalogue.Find(k) is null).Order(StringComparer.Ordinal));
            return keys.AsReadOnly();
        }
    }

    /// <summary>From a grant map. Checking is the caller's job, so a set whose numbers are wrong can still be built and shown as wrong.</summary>
    public static GrantSet From(IReadOnlyDictionary<string, int?> grants)
    {
        var map = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var (key, limit) in grants ?? new Dictionary<string, int?>())
        {
            // A feature is stored as 1; only a limit keeps its number.
            map[key] = IsLimit(key) ? limit : 1;
        }

        return new GrantSet(map);
    }

    /// <summary>
    /// From a flat list of feature keys. Blank entries are skipped and duplicates counted once.
    /// </summary>
    public static GrantSet FromFeatures(IEnumerable<string> features) => From(
        (features ?? [])
        .Where(f => !string.IsNullOrWhiteSpace(f))
        .Distinct(StringComparer.Ordinal)
        .ToDictionary(f => f, _ => (int?)1, StringComparer.Ordinal));

    /// <summary>From a parsed token: its feature list, then its grant map on top.</summary>
    public static GrantSet FromToken(Models.LicenseToken? token)
    {
        if (token is null)
        {
            return Empty;
        }

        var map = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var key in token.Features)
        {
            map[key] = 1;
        }

        foreach (var (key, limit) in token.Grants ?? new Dictionary<string, int?>())
        {
            // A feature is stored as 1; only a limit keeps its number.
            map[key] = IsLimit(key) ? limit : 1;
        }

        return new GrantSet(map);
    }

    /// <summary>Every feature in the catalogue switched on.</summary>
    public static GrantSet AllFeatures => FromFeatures(GrantCatalogue.Features.Select(g => g.Key));

    /// <summary>Switched on by the set. Limits are never "on" – they are numbers.</summary>
    public bool IsEnabled(string featureKey) => !IsLimit(featureKey) && _map.ContainsKey(featureKey);

    /// <summary>
    /// The number for a limit. Null = no limit applies.
    ///
    /// A number in the map wins. Otherwise a limit <b>lifted by a feature</b> that is on is no limit,
    /// and anything else falls back to the catalogue default.
    /// </summary>
    public int? Limit(string limitKey)
    {
        var gdef = GrantCatalogue.Find(limitKey) is { Kind: GrantKind.Limit } d
            ? d
            : throw new ArgumentException($"'{limitKey}' is not a limit in the grant catalogue.", nameof(limitKey));
        if (_map.TryGetValue(limitKey, out var n))
        {
            return n;
        }

        return gdef.LiftedBy is not null && IsEnabled(gdef.LiftedBy) ? null : gdef.Default;
    }

    /// <summary>
    /// What is wrong with this grant set, or <c>null</c> if it is sound: an empty set, an unknown
    /// key, or a negative limit.
    /// </summary>
    public string? Problem()
    {
        if (_map.Count == 0)
        {
            return "A license grants at least one thing.";
        }

        foreach (var (key, limit) in _map)
        {
            string? error;
            if (GrantCatalogue.Find(key) is not { } g)
            {
                error = $"Unknown grant: {key}";
            }
            else if (g.Kind == GrantKind.Limit && limit < 0)
            {
                error = $"The limit {key} cannot be negative.";
            }
            else
            {
                continue;
            }

            return error;
        }

        return null;
    }

    /// <summary>
    /// The same grants with every limit left at its catalogue default dropped. A limit at its
    /// default enforces identically to no number at all, so this keeps stored copies canonical.
    /// </summary>
    public GrantSet WithoutDefaults()
    {
        return new GrantSet(
            _map
                .Where(p => GrantCatalogue.Find(p.Key) is not { Kind: GrantKind.Limit } def
                    || p.Value != def.Default)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Every grant of several: the union of the switches, with the higher number where limits
    /// differ. Empty if <paramref name="sets"/> is.
    /// </summary>
    public static GrantSet Combine(IEnumerable<GrantSet> sets)
    {
        var all = sets.ToList();

        if (all.Count == 0)
        {
            return Empty;
        }

        var map = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var m in all)
        {
            foreach (var key in m._map.Keys.Where(k => !IsLimit(k)))
            {
                map[key] = 1;
            }
        }

        // "unlimited" is a third state, not the maximum of a pair of numbers – a merge including it is unlimited.
        foreach (var def in GrantCatalogue.Limits)
        {
            var values = all.Select(s => s.Limit(def.Key)).ToList();
            int? merged = values.Any(v => v is null) ? null : values.Max();
            if (merged != def.Default || all.Any(s => s._map.ContainsKey(def.Key)))
            {
                map[def.Key] = merged;
            }
        }

        return new GrantSet(map);
    }

    /// <summary>Same grants, limits included.</summary>
    public bool SameAs(GrantSet other) =>
        _map.Count == other._map.Count
        && _map.All(p => other._map.TryGetValue(p.Key, out var v) && v == p.Value);

    /// <summary>The map as JSON – a column's storage form. Sorted, so two sets granting the same things store identically.</summary>
    public string ToJson() => JsonSerializer.Serialize(new SortedDictionary<string, int?>(_map, StringComparer.Ordinal));

    /// <summary>From the column's JSON. Empty for blank or unreadable text.</summary>
    public static GrantSet FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Empty;
        }

        try
        {
            return From(JsonSerializer.Deserialize<Dictionary<string, int?>>(json));
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    /// <summary>
    /// As readable text, in catalogue order, so two texts for the same grants read the same: limits
    /// carry their number ("unlimited" for none), features only their key, and an unknown key is
    /// kept visible after the known ones.
    /// </summary>
    public string ToText() => string.Join(',',
        _map.OrderBy(p => Order(p.Key)).ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => IsLimit(p.Key)
                ? p.Key + "=" + (p.Value?.ToString(CultureInfo.InvariantCulture) ?? "unlimited")
                : p.Key));

    /// <summary>Position in the catalogue; an unknown key sorts last, in key order beneath it.</summary>
    private static int Order(string key)
    {
        for (var i = 0; i < GrantCatalogue.All.Count; i++)
        {
            if (GrantCatalogue.All[i].Key == key)
            {
                return i;
            }
        }

        return int.MaxValue;
    }

    /// <summary>
    /// From <see cref="ToText"/>'s form. <b>Blank text is every feature.</b> An empty value,
    /// "unlimited" or "*" reads as no limit; a value that is not a number reads as -1.
    /// </summary>
    public static GrantSet FromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return AllFeatures;
        }

        var map = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = part.IndexOf('=');
            if (separator < 0)
            {
                map[part] = 1;
                continue;
            }

            var key = part[..separator].Trim();
            var value = part[(separator + 1)..].Trim();
            map[key] = value.Length == 0 || value is "unlimited" or "*"
                ? null
                : int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;
        }

        return new GrantSet(map);
    }
}
