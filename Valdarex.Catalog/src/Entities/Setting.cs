using Valdarex.Catalog.Enums;

namespace Valdarex.Catalog.Entities;

/// <summary>
/// A configuration value, scoped (Organization, User, etc.).
/// Group/Name identify the setting; Payload holds the serialized value.
/// </summary>
public class Setting
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public SettingScope Scope { get; init; }
    public Guid? ScopeId { get; init; }
    public string Group { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    /// <summary>
    /// Organization-pushed setting: device/user edits are reverted on
    /// the next pull and revert attempts are refused. Syncs with the row (PK Id kept).
    /// </summary>
    public bool Locked { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
