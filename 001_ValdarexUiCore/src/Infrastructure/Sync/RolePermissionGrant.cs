/*
 * The change-log payload of a role-permission link: grants travel by permission key, because
 * each installation seeds its own permission ids.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

public sealed record RolePermissionGrant(Guid RoleId, string PermissionKey);
