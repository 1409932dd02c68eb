namespace Valdarex.Auth.Entities;

/// <summary>
/// One entry of the permission catalogue (PermissionKeys). Local to each node: its id is
/// minted per node, so grants travel by <see cref="Key"/>.
/// </summary>
public class Permission
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Key { get; init; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}
