/*
 * Reports what a permission reconcile changed as four counts, and says whether any of them is
 * above zero.
 */
using Valdarex.Auth.Constants;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>What the reconcile changed; <see cref="Changed"/> is true when anything did.</summary>
public sealed record PermissionSyncResult(
    int PermissionsAdded, int GrantsAdded, int GrantsRemoved, int PermissionsDeleted)
{
    public bool Changed => PermissionsAdded + GrantsAdded + GrantsRemoved + PermissionsDeleted > 0;
}
