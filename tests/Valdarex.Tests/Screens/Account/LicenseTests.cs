/*
 * Tests activation on the licence screen. Before anyone signs in, the screen shows a request code
 * and lets Activate run, but it refuses a token that is not signed. Inside a session, whether
 * Activate can run follows the signed-in role: an administrator may, a cashier may not.
 */
using Valdarex.Ui.Core.Views.License;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

[Collection(AccountCollection.Name)]
public class LicenseTests
{
    [Fact]
    public async Task The_start_up_activation_shows_the_request_code_takes_a_token_and_refuses_it_here()
    {
        using var world = await AccountWorld.StartAsync(); // nobody has signed in

        var vm = world.Get<LicenseViewModel>();
        vm.Initialize();

        Assert.False(vm.IsValid);
        Assert.StartsWith("BLR1.", vm.FingerprintExport);
        Assert.True(vm.ActivateCommand.CanExecute(null));

        vm.LicenseInput = "BPOS1-not-signed-by-the-vendor";
        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.HasActivationError);
        Assert.False(vm.IsValid);
        Assert.False(vm.HasActivationSuccess);
    }

    [Fact]
    public async Task Inside_a_session_activation_takes_licensing_manage()
    {
        using var world = await AccountWorld.StartAsync();

        // Each call adds a new user and replaces the session with that user, so the second check
        // sees only the cashier's keys.
        await world.SignInNewUserAsync("Administrator");
        Assert.True(world.Get<LicenseViewModel>().ActivateCommand.CanExecute(null));

        await world.SignInNewUserAsync("Cashier");
        Assert.False(world.Get<LicenseViewModel>().ActivateCommand.CanExecute(null));
    }
}
