/*
 * Checks the roles drawer opened from the users tab. ShellForms fills the drawer in place of the
 * console dialog. The drawer refuses a blank and an existing name, adds a role, ticks one
 * permission and saves. The test then reads the role back from the repository to see that exactly
 * that permission was kept.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Abstractions;
using Valdarex.Tests.Screens.Account;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Users;
using Xunit;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>Roles and their permissions from the users tab, the owner signed in.</summary>
[Collection(AccountCollection.Name)]
public class RolesJobTests
{
    [Fact]
    public async Task A_role_added_on_the_users_tab_keeps_the_permissions_ticked_for_it_and_a_blank_or_taken_name_is_refused()
    {
        using var app = await OwnerShell.StartAsync();
        // A random suffix keeps the role name unique in the instance the collection's tests share,
        // so the duplicate check never trips on it.
        var name = "Bodeguero " + Guid.NewGuid().ToString("N")[..6];
        var loc = app.Get<ILocalizationService>();
        var (dialogs, forms) = ShellForms.Over(app.Services);
        forms.Fill<RolesDialogViewModel>(async roles =>
        {
            await roles.AddRoleCommand.ExecuteAsync(null);
            Assert.Equal(loc.Get("Str_Roles_NameRequired"), roles.ErrorMessage);
            // The first listed role's name is already taken, which exercises the duplicate
            // refusal.
            roles.NewRoleName = roles.Roles[0].Role.Name;
            await roles.AddRoleCommand.ExecuteAsync(null);
            Assert.Equal(loc.Get("Str_Roles_NameDuplicate"), roles.ErrorMessage);

            roles.NewRoleName = name;
            await roles.AddRoleCommand.ExecuteAsync(null);
            roles.PermissionRows.Single(r => r.Permission.Key == "inventory.view").IsChecked = true;
            await roles.SavePermissionsCommand.ExecuteAsync(null);
            roles.CloseCommand.Execute(null);
        });
        // The users view model is given the ShellForms dialogs, so ManageRolesCommand opens the
        // drawer that Fill set up above.
        var users = ActivatorUtilities.CreateInstance<UsersViewModel>(app.Get<IServiceProvider>(), dialogs);
        await users.InitializeAsync();

        await users.ManageRolesCommand.ExecuteAsync(null);

        var role = (await app.Get<IRoleRepository>().GetAllAsync(app.OrganizationId)).Single(r => r.Name == name);
        // Only inventory.view was ticked, so it must be the single permission stored for the role.
        Assert.Equal(["inventory.view"], role.RolePermissions.Select(rp => rp.Permission.Key));
    }
}
