/*
 * Tests the install wizard and the business that the shared AccountWorld creates. The first test
 * walks the wizard's local path through the name, owner and licence steps, and checks that a
 * refused licence leaves no user and no session. The second test checks that the provisioned
 * business has no licence and has a recovery code, and that its owner can sign in with the users
 * and licensing keys. Both tests sit in AccountCollection, so they share one instance and its
 * single business.
 */
using Valdarex.Auth.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Install;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

/// <summary>
/// xUnit does not run tests of one collection in parallel, so these tests never race the other
/// account tests for the shared session service and database.
/// </summary>
[Collection(AccountCollection.Name)]
public class InstallTests
{
    [Fact]
    public async Task The_install_wizard_asks_for_a_licence_before_it_creates_anything_and_refuses_one_not_signed_here()
    {
        using var world = await AccountWorld.StartAsync();
        var wizard = world.Get<InstallWizardViewModel>();

        // A new instance has no name yet: the wizard asks for one first.
        wizard.SelectLocalCommand.Execute(null);
        Assert.Equal(InstallWizardStep.InstanceName, wizard.Step);
        // A name of spaces only counts as empty, so the wizard keeps the InstanceName step and
        // sets the required-name key.
        wizard.InstanceNameInput = "  ";
        wizard.ConfirmInstanceNameCommand.Execute(null);
        Assert.Equal("Str_Install_InstanceNameRequired", wizard.ErrorMessage);
        wizard.InstanceNameInput = "Panadería Luna";
        wizard.ConfirmInstanceNameCommand.Execute(null);
        Assert.Equal(InstallWizardStep.Local, wizard.Step);
        Assert.Equal("Panadería Luna", wizard.OrganizationName);

        wizard.AdminName = "Rosa";
        wizard.AdminEmail = "rosa@luna.example";
        // A five-character password is refused as too short, and the nine-character one below is
        // accepted, so the minimum length lies between the two.
        wizard.AdminPassword = "corta";
        await wizard.ConfirmLocalCommand.ExecuteAsync(null);
        Assert.Equal("Str_Users_PasswordTooShort", wizard.ErrorMessage);

        wizard.AdminPassword = "rosa-1234";
        await wizard.ConfirmLocalCommand.ExecuteAsync(null);
        Assert.Equal(InstallWizardStep.Activation, wizard.Step);
        Assert.StartsWith("BLR1.", wizard.RequestCode);

        // A token that is not signed is refused and the wizard stays on Activation. The two
        // lookups after it show that the local path stored no user with this email in the shared
        // organization and started no session before a licence was accepted.
        wizard.LicenseInput = "BPOS1-not-signed-by-the-vendor";
        await wizard.ActivateLicenseCommand.ExecuteAsync(null);
        Assert.True(wizard.HasError);
        Assert.Equal(InstallWizardStep.Activation, wizard.Step);
        Assert.Null(await world.Get<IUserRepository>().GetByEmailAsync(world.OrganizationId, "rosa@luna.example"));
        Assert.False(world.Session.IsAuthenticated);
    }

    [Fact]
    public async Task A_new_local_business_waits_for_a_licence_and_leaves_its_owner_a_recovery_code_and_a_sign_in()
    {
        using var world = await AccountWorld.StartAsync();

        // The wizard asks for a licence first: nothing here covers the new organization.
        Assert.False(world.Get<ILicenseStateService>().CoversOrganization(world.OrganizationId));
        // The pattern needs two or more groups of four capital letters or digits joined by dashes.
        // For example, "AB12-CD34" matches, but a single group "AB12" does not.
        Assert.Matches("^[A-Z0-9]{4}(-[A-Z0-9]{4})+$", world.RecoveryCode);

        // With nobody signed in, the resolver finds the business the login screen would open. Its
        // device id is then used to authenticate the owner.
        var target = await world.Get<LoginTargetResolver>().ResolveAsync();
        Assert.Equal(world.OrganizationId, target!.OrganizationId);

        var owner = await world.Get<LocalAuthService>()
            .AuthenticateAsync(target.OrganizationId, target.DeviceId, world.OwnerEmail, AccountWorld.Password);
        Assert.Equal(world.OwnerId, owner!.UserId);
        Assert.Contains("users.manage", owner.PermissionKeys);
        Assert.Contains("licensing.manage", owner.PermissionKeys);
    }
}

[CollectionDefinition(Name)]
public class AccountCollection
{
    public const string Name = "One instance, one business, for the account screens";
}
