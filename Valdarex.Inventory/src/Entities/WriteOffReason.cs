using System.Security.Cryptography;
using System.Text;
using Valdarex.Sync;

namespace Valdarex.Inventory.Entities;

/// <summary>
/// Why stock was written off: a per-organization catalogue with built-in reasons that every
/// node seeds under the same id.
/// </summary>
public class WriteOffReason : SyncableEntity
{
    /// <summary>The built-in reasons, in the order the lists show them.</summary>
    public static IReadOnlyList<(string Key, string Name)> SystemReasons { get; } =
    [
        ("gift", "Regalo"),
        ("house", "Consumo de la casa"),
        ("loss", "Merma"),
    ];

    public string Name { get; set; } = string.Empty;

    /// <summary>Key of a built-in reason; null for the ones the business adds.</summary>
    public string? SystemKey { get; init; }

    public bool Active { get; set; } = true;

    public bool IsSystem => SystemKey is not null;

    /// <summary>
    /// Id of a built-in reason of an organization: the 16 bytes of the MD5 of
    /// "write-off-reason|{key}|{organizationId}", so every node derives the same one.
    /// </summary>
    public static Guid DerivedId(Guid organizationId, string key)
        => new(MD5.HashData(Encoding.UTF8.GetBytes($"write-off-reason|{key}|{organizationId:D}")));
}
