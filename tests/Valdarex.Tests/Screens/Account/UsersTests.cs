/*
 * Tests user administration against the shared business. It covers the user dialog's checks for a
 * missing role and for an email already taken, the provisioner's refusal of an empty password, and
 * the repository guard that keeps the last system Administrator from being deleted or left without
 * roles. None of the dialog attempts stores a user: each confirm stops on an error.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth;
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Users;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

/// <summary>
/// The users screen through its dialogs and what UsersViewModel calls (it stays out of the build
/// until IDialogService is in).
/// </summary>
[Collection(AccountCollection.Name)]
public class UsersTests
{
    [Fact]
    public async Task A_user_added_with_a_role_signs_in_with_that_roles_keys_and_the_dialog_checks_its_fields()
    {
        using var world = await AccountWorld.StartAsync();
        // After the second sign-in the session is the manager's, and its keys are checked here.
        // The administrator's id is passed to the dialog as its last Initialize argument.
        var admin = await world.SignInNewUserAsync("Administrator");
        var manager = await world.SignInNewUserAsync("Manager");
        Assert.Contains("reports.view", world.Session.PermissionKeys);
        Assert.DoesNotContain("users.manage", world.Session.PermissionKeys);

        using var scope = world.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var users = sp.GetRequiredService<IUserRepository>();
        var roles = await sp.GetRequiredService<IRoleRepository>().GetAllAsync(world.OrganizationId);
        var dialog = new UserDialogViewModel(sp.GetRequiredService<ILocalizationService>());
        // The callback treats an email as free only when no user in the organization has it.
        dialog.Initialize(world.OrganizationId, null, roles,
            async e => await users.GetByEmailAsync(world.OrganizationId, e) is null, admin.Id);

        dialog.Name = "Luis";
        dialog.Email = "luis@shop.example";
        dialog.Password = "123456";
        // Name, email and password are filled but no role is checked, so confirm stops on the
        // roles key.
        await dialog.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("Str_Users_RolesRequired", dialog.ErrorMessage);

        dialog.Roles.Single(r => r.Role.Name == "Cashier").IsChecked = true;
        // The manager's email is taken, so the callback returns false. Confirm then gives the
        // EmailTaken key and leaves Result null.
        dialog.Email = manager.Email;
        await dialog.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(UserRules.MessageKey(UserRuleError.EmailTaken), dialog.ErrorMessage);
        Assert.Null(dialog.Result);

        // A system role's display name is its localization key, as for Cashier in the PIN test.
        Assert.Equal("Str_Role_Manager", dialog.Roles.Single(r => r.Role.Name == "Manager").DisplayName);
    }

    [Fact]
    public async Task A_new_account_is_not_created_without_a_password()
    {
        using var world = await AccountWorld.StartAsync();
        using var scope = world.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var cashier = (await sp.GetRequiredService<IRoleRepository>().GetAllAsync(world.OrganizationId)).Single(r => r.Name == "Cashier");

        // An empty password gives PasswordTooShort, and the email lookup afterwards shows that no
        // user was created.
        var result = await sp.GetRequiredService<UserProvisioner>()
            .CreateAsync(world.OrganizationId, "Luis", "luis@shop.example", [cashier.Id], "");

        Assert.Equal(UserRuleError.PasswordTooShort, result.Error);
        Assert.Null(await sp.GetRequiredService<IUserRepository>().GetByEmailAsync(world.OrganizationId, "luis@shop.example"));
    }

    [Fact]
    public async Task The_last_administrator_can_be_neither_removed_nor_demoted()
    {
        using var world = await AccountWorld.StartAsync();
        await world.SignInNewUserAsync("Administrator");

        using var scope = world.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<IUserRepository>();
        // Earlier tests add administrators to the shared business. Every system Administrator
        // except the owner is deleted first, so the owner is the last one.
        var admins = (await users.GetAllAsync(world.OrganizationId))
            .Where(u => u.UserRoles.Any(ur => ur.Role is { IsSystem: true, Name: "Administrator" })).ToList();
        foreach (var other in admins.Where(u => u.Id != world.OwnerId))
            await users.DeleteAsync(other.Id);

        await Assert.ThrowsAsync<LastAdministratorException>(() => users.DeleteAsync(world.OwnerId));

        var owner = await users.GetByIdAsync(world.OwnerId);
        // Clearing the owner's roles and saving is a demotion, and it is refused in the same way
        // as the delete.
        owner!.UserRoles.Clear();
        await Assert.ThrowsAsync<LastAdministratorException>(() => users.SaveAsync(owner));

        // A fresh scope reads the owner from storage again, so the check does not see the object
        // edited above.
        using var fresh = world.Services.CreateScope();
        var reloaded = await fresh.ServiceProvider.GetRequiredService<IUserRepository>().GetByIdAsync(world.OwnerId);
        Assert.Contains(reloaded!.UserRoles, ur => ur.Role is { Name: "Administrator" });
        Assert.Null(reloaded.DeletedAt);
    }
}
