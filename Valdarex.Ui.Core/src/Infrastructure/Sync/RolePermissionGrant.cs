/*
 * The sync payload of a role's permission: the role and the permission key. Permission ids are
 * minted per node (SyncCoverage.Local), so a grant travels by key and each node finds its own id.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>A role-permission link as it travels: the role id and the permission key.</summary>
public sealed record RolePermissionGrant(Guid RoleId, string PermissionKey);
