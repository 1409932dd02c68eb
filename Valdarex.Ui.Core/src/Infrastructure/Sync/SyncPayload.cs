/*
 * The JSON form of an entity in a change-log row, with the options the server's snapshot lines
 * use (web defaults).
 */
using System.Reflection;
using System.Text.Json;
using Valdarex.Sync.Protocol;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

public static class SyncPayload
{
    public static string Serialize(object entity) =>
        JsonSerializer.Serialize(entity, entity.GetType(), SnapshotJson.Options);

    /// <summary>The entity a payload carries; null for an empty or "null" payload.</summary>
    public static T? Deserialize<T>(string payload) where T : class =>
        string.IsNullOrWhiteSpace(payload) ? null : JsonSerializer.Deserialize<T>(payload, SnapshotJson.Options);

    /// <summary>
    /// One Guid property of a payload, named as the entity names it (the payload's own casing
    /// does not matter); null when the payload lacks it or holds no Guid there.
    /// </summary>
    public static Guid? GuidOf(string payload, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var p in doc.RootElement.EnumerateObject())
                if (string.Equals(p.Name, property, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.String && p.Value.TryGetGuid(out var id) ? id : null;
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The names of the entity's properties that travel in its payload (those serialized).</summary>
    public static IReadOnlySet<string> ColumnsOf(Type type) =>
        SnapshotJson.Options.GetTypeInfo(type).Properties
            .Select(p => (p.AttributeProvider as MemberInfo)?.Name ?? p.Name)
            .ToHashSet(StringComparer.Ordinal);
}
