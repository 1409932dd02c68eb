/*
 * Tests two pure role rules. One is the guard that stops an organization from losing its last
 * administrator. The other is the built-in role catalogue, whose ids are derived from the
 * organization and the role name and whose grants are fixed per role.
 */
using Valdarex.Auth;
using Valdarex.Auth.Constants;
using Xunit;

namespace Valdarex.Tests.Auth;

public class RoleRulesTests
{
    [Fact]
    public void The_last_administrator_can_neither_lose_the_role_nor_be_removed()
    {
        var ana = Guid.NewGuid();
        var luis = Guid.NewGuid();

        // Refusal needs both conditions: the member is the only administrator and the change takes
        // the role away. Keeping the role, or having a second administrator, lets the change pass.
        Assert.True(LastAdministratorRule.Refuses([ana], ana, staysAdministrator: false));
        Assert.False(LastAdministratorRule.Refuses([ana], ana, staysAdministrator: true));
        Assert.False(LastAdministratorRule.Refuses([ana, luis], ana, staysAdministrator: false));
        // Someone else's step never touches the administrator.
        Assert.False(LastAdministratorRule.Refuses([ana], luis, staysAdministrator: false));
    }

    [Fact]
    public void A_built_in_role_has_one_id_per_organization_on_every_node_and_its_fixed_grants()
    {
        var org = Guid.NewGuid();
        // Deriving twice gives the same id, so any node computing it for the same organization and
        // role gets the same value; a different organization or role name gives a different id.
        Assert.Equal(SystemRoles.DerivedId(org, SystemRoles.Cashier), SystemRoles.DerivedId(org, SystemRoles.Cashier));
        Assert.NotEqual(SystemRoles.DerivedId(org, SystemRoles.Cashier), SystemRoles.DerivedId(Guid.NewGuid(), SystemRoles.Cashier));
        Assert.NotEqual(SystemRoles.DerivedId(org, SystemRoles.Cashier), SystemRoles.DerivedId(org, SystemRoles.Manager));

        // The administrator holds the whole permission catalogue, in the same order.
        Assert.Equal(PermissionKeys.All, SystemRoles.PermissionsOf(SystemRoles.Administrator));
        Assert.DoesNotContain(PermissionKeys.UsersManage, SystemRoles.PermissionsOf(SystemRoles.Manager));
        Assert.Contains(PermissionKeys.ReportsView, SystemRoles.PermissionsOf(SystemRoles.Manager));
        Assert.Contains(PermissionKeys.SalesCreate, SystemRoles.PermissionsOf(SystemRoles.Cashier));
        Assert.DoesNotContain(PermissionKeys.SalesCreate, SystemRoles.PermissionsOf(SystemRoles.WarehouseKeeper));
        // A role name outside the catalogue gets no grants rather than an error.
        Assert.Empty(SystemRoles.PermissionsOf("Custom"));
    }
}
