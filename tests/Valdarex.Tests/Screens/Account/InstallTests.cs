using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

[Collection(AccountCollection.Name)]
public class InstallTests
{
    [Fact]
    public async Task A_new_local_business_waits_for_a_licence_and_leaves_its_owner_a_recovery_code_and_a_sign_in()
    {
        using var world = await AccountWorld.StartAsync();

        // The wizard asks for a licence first: nothing here covers the new organization.
        Assert.False(world.Get<ILicenseStateService>().CoversOrganization(world.OrganizationId));
        Assert.Matches("^[A-Z0-9]{4}(-[A-Z0-9]{4})+$", world.RecoveryCode);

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
