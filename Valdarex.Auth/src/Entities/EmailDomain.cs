using System.Text.Json.Serialization;
using Valdarex.Sync;

namespace Valdarex.Auth.Entities;

/// <summary>
/// An email domain.
/// </summary>
public class EmailDomain : SyncableEntity
{
    /// <summary>
    /// The domain, under the common name; never serialized.
    /// </summary>
    [JsonIgnore]
    public string Name => Domain;

    /// <summary>The domain.</summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>
    /// Whether the domain is active.
    /// </summary>
    public bool Active { get; set; } = true;
}
