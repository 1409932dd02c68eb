/*
 * Tests the ways a user signs in against the shared business. It covers the login screen's
 * password flow through the console screens and a password change, PIN sign-in and its lock after
 * wrong tries, resets by recovery code and their limits, and the forced change after an
 * administrator sets a password. Each test adds its own users with unique emails through
 * SignInNewUserAsync. That method leaves the new user signed in, so each test clears the session
 * before the sign-in it checks.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Abstractions;
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Users;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

/// <summary>
/// Sign-in on the login screen as the stand-in shell shows it, and through what LoginViewModel calls:
/// LoginTargetResolver, LocalAuthService, PasswordRecoveryService and PasswordChanger.
/// </summary>
[Collection(AccountCollection.Name)]
public class LoginTests
{
    [Fact]
    public async Task Sign_in_with_a_password_gives_the_users_own_keys_and_after_a_change_in_my_account_takes_only_the_new_one()
    {
        using var world = await AccountWorld.StartAsync();
        var cashier = await world.SignInNewUserAsync("Cashier");
        world.Session.ClearSession();
        var tokens = world.Get<LocalTokenStore>();
        // The stored tokens are loaded before any sign-in, so the end of the test can put back
        // exactly what was there, including nothing.
        var installed = tokens.Load();
        var screens = world.Get<ConsoleScreens>();

        // The login screen the stand-in shell shows (ConsoleStartupScreens.ShowLogin), as its page loads and signs in.
        async Task<LoginViewModel> SignInAsync(string email, string password)
        {
            // The helper expects the login view model to be the current screen. After a failed
            // sign-in it still is, and the calls after the logout rely on the shell showing it
            // again.
            var login = Assert.IsType<LoginViewModel>(screens.CurrentViewModel);
            await login.InitializeAsync();
            login.Username = email;
            login.Password = password;
            await login.LoginCommand.ExecuteAsync(null);
            return login;
        }

        world.Get<INavigationService>().ShowLogin();
        // An unknown email gives the same invalid-credentials key that a wrong password gives
        // later in this test.
        Assert.Equal("Str_Login_Error_Invalid", (await SignInAsync("nadie@shop.example", AccountWorld.Password)).ErrorMessage);
        await SignInAsync(cashier.Email, AccountWorld.Password);
        // A successful sign-in moves the console screens to the shell. The session keys come from
        // the Cashier role: sales is included, user management is not.
        Assert.Equal(ConsoleStartupScreens.Shell, screens.CurrentName);
        Assert.Contains("sales.create", world.Session.PermissionKeys);
        Assert.DoesNotContain("users.manage", world.Session.PermissionKeys);

        // Mi cuenta changes the password, then the shell signs out.
        var account = world.Get<AccountViewModel>();
        account.CurrentPassword = AccountWorld.Password;
        // The chained assignment puts the same value in the new and confirm fields, so the change
        // is not refused as a mismatch.
        account.NewPassword = account.ConfirmPassword = "otraClave7";
        await account.ChangePasswordCommand.ExecuteAsync(null);
        await Assert.IsType<ShellViewModel>(screens.CurrentViewModel).LogoutCommand.ExecuteAsync(null);

        // After the change, the old password fails and leaves no session. Only the new one signs
        // in, and it signs in as the same user id.
        Assert.Equal("Str_Login_Error_Invalid", (await SignInAsync(cashier.Email, AccountWorld.Password)).ErrorMessage);
        Assert.False(world.Session.IsAuthenticated);
        await SignInAsync(cashier.Email, "otraClave7");
        Assert.Equal((ConsoleStartupScreens.Shell, cashier.Id), (screens.CurrentName, world.Session.UserId));

        // The install wizard's stored session, which the other account tests start from.
        if (installed is null) tokens.Clear();
        else tokens.Save(installed);
    }

    [Fact]
    public async Task A_pin_signs_in_until_five_wrong_tries_lock_it_and_the_password_unlocks_it()
    {
        using var world = await AccountWorld.StartAsync();
        var cashier = await world.SignInNewUserAsync("Cashier");
        // The PIN is set while the cashier is still signed in, and the call takes the cashier's
        // password as confirmation.
        Assert.Equal(PinChangeOutcome.Saved, await world.Get<PinManager>().SetOwnAsync(AccountWorld.Password, "2580"));
        world.Session.ClearSession();

        var auth = world.Get<LocalAuthService>();
        // The listed entry for the cashier reports that a PIN exists and that it is four digits
        // long, which matches "2580".
        var tile = (await auth.ListUsersAsync(world.OrganizationId)).Single(u => u.Id == cashier.Id);
        Assert.True(tile.HasPin);
        Assert.Equal(4, tile.PinLength);
        // For a system role, Display gives the role's localization key. The test's localization
        // returns keys as text.
        Assert.Equal("Str_Role_Cashier", RoleNames.Display(tile.RoleLabel, tile.RoleIsSystem, world.Get<ILocalizationService>()));

        Assert.True((await auth.AuthenticateWithPinAsync(world.OrganizationId, world.DeviceId, cashier.Id, "2580")).Succeeded);

        // Worked count: wrong tries 1 to 4 leave 4, 3, 2 and 1 tries remaining, because the check
        // is 5 - i. The fifth wrong PIN locks the PIN.
        for (var i = 1; i <= 4; i++)
        {
            var wrong = await auth.AuthenticateWithPinAsync(world.OrganizationId, world.DeviceId, cashier.Id, "0000");
            Assert.Equal(5 - i, wrong.RemainingTries);
        }
        Assert.True((await auth.AuthenticateWithPinAsync(world.OrganizationId, world.DeviceId, cashier.Id, "1397")).Locked);
        // While the PIN is locked, even the right PIN fails.
        var locked = await auth.AuthenticateWithPinAsync(world.OrganizationId, world.DeviceId, cashier.Id, "2580");
        Assert.False(locked.Succeeded);
        Assert.True(await auth.IsPinLockedAsync(world.OrganizationId, world.DeviceId, cashier.Id));

        // A password sign-in by the same user lifts the PIN lock, so the right PIN works again.
        Assert.NotNull(await auth.AuthenticateAsync(world.OrganizationId, world.DeviceId, cashier.Email, AccountWorld.Password));
        Assert.False(await auth.IsPinLockedAsync(world.OrganizationId, world.DeviceId, cashier.Id));
        Assert.True((await auth.AuthenticateWithPinAsync(world.OrganizationId, world.DeviceId, cashier.Id, "2580")).Succeeded);
    }

    [Fact]
    public async Task A_recovery_code_from_the_users_screen_resets_an_administrators_password_once()
    {
        using var world = await AccountWorld.StartAsync();
        var admin = await world.SignInNewUserAsync("Administrator");

        using var scope = world.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var recovery = sp.GetRequiredService<PasswordRecoveryService>();
        // The dialog is built by hand in this scope. The same recovery service instance is used
        // later for the resets done after the sign-out.
        var drawer = new RecoveryCodeDialogViewModel(recovery, sp.GetRequiredService<IApplicationHost>(),
            sp.GetRequiredService<ILocalizationService>());
        // Issuing a code needs the signed-in administrator's current password. A wrong one only
        // sets the error key, and NewCode is read after the second attempt.
        drawer.CurrentPassword = "equivocada";
        await drawer.GenerateCommand.ExecuteAsync(null);
        Assert.Equal("Str_Settings_CurrentPasswordIncorrect", drawer.ErrorMessage);
        drawer.CurrentPassword = AccountWorld.Password;
        await drawer.GenerateCommand.ExecuteAsync(null);
        var code = drawer.NewCode;
        Assert.NotEmpty(code);

        world.Session.ClearSession(); // the login screen's "forgot password"
        // The new password is passed twice, as the new and the confirm value. The reset succeeds,
        // and the next sign-in uses the new password.
        var outcome = await recovery.RecoverWithCodeAsync(world.OrganizationId, world.DeviceId, null, admin.Email,
            code, "recuperada1", "recuperada1");
        Assert.True(outcome.Succeeded);
        Assert.NotNull(await world.Get<LocalAuthService>()
            .AuthenticateAsync(world.OrganizationId, world.DeviceId, admin.Email, "recuperada1"));

        // The code works only once: a second reset with it reports InvalidCode.
        var again = await recovery.RecoverWithCodeAsync(world.OrganizationId, world.DeviceId, null, admin.Email,
            code, "otra-vez-1", "otra-vez-1");
        Assert.Equal(RecoveryStatus.InvalidCode, again.Status);
    }

    [Fact]
    public async Task Recovery_refuses_a_short_password_a_cashier_and_locks_after_five_wrong_codes()
    {
        using var world = await AccountWorld.StartAsync();
        var admin = await world.SignInNewUserAsync("Administrator");
        // A fresh code is issued for the administrator, confirmed with their password, before the
        // session passes to the new cashier.
        var code = await world.Get<PasswordRecoveryService>().RegenerateAsync(AccountWorld.Password);
        var cashier = await world.SignInNewUserAsync("Cashier");
        world.Session.ClearSession();
        var recovery = world.Get<PasswordRecoveryService>();

        // Try passes the same password as new and confirm, so only the length, the role and the
        // code decide the outcome.
        Task<RecoveryOutcome> Try(string email, string withCode, string password = "nuevaClave1") =>
            recovery.RecoverWithCodeAsync(world.OrganizationId, world.DeviceId, null, email, withCode, password, password);

        // With the valid code, a short password gives TooShort, and a cashier's email gives
        // NotAnAdministrator.
        Assert.Equal(RecoveryStatus.TooShort, (await Try(admin.Email, code!, "corta")).Status);
        Assert.Equal(RecoveryStatus.NotAnAdministrator, (await Try(cashier.Email, code!)).Status);

        // Worked count: four wrong codes give InvalidCode and the fifth gives Locked with a
        // positive LockedFor. After that, even the valid code is refused as Locked.
        for (var i = 0; i < 4; i++)
            Assert.Equal(RecoveryStatus.InvalidCode, (await Try(admin.Email, "AAAA-BBBB-CCCC-DDDD")).Status);
        var locked = await Try(admin.Email, "AAAA-BBBB-CCCC-DDDD");
        Assert.Equal(RecoveryStatus.Locked, locked.Status);
        Assert.True(locked.LockedFor > TimeSpan.Zero);
        Assert.Equal(RecoveryStatus.Locked, (await Try(admin.Email, code!)).Status);
    }

    [Fact]
    public async Task A_password_set_by_an_administrator_must_be_changed_at_the_next_sign_in()
    {
        using var world = await AccountWorld.StartAsync();
        var cashier = await world.SignInNewUserAsync("Cashier");
        // The administrator's sign-in replaces the cashier's session, so the edit below runs as
        // someone other than the cashier.
        await world.SignInNewUserAsync("Administrator");

        // UsersViewModel.EditUser: a new password for someone else marks the account.
        using (var scope = world.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<IUserRepository>();
            var user = await users.GetByIdAsync(cashier.Id);
            user!.PasswordHash = scope.ServiceProvider.GetRequiredService<IPasswordHasher>().Hash("temporal1");
            // This is true here because the session holds the administrator. An administrator who
            // sets their own password would not be marked.
            user.MustChangePassword = user.Id != world.Session.UserId;
            await users.SaveAsync(user);
        }
        world.Session.ClearSession();

        var auth = world.Get<LocalAuthService>();
        var result = await auth.AuthenticateAsync(world.OrganizationId, world.DeviceId, cashier.Email, "temporal1");
        Assert.True(result!.MustChangePassword);
        // LoginViewModel.CompleteSignInAsync: the session first, then the required-change panel.
        world.Session.SetSession(result.UserId, result.OrganizationId, result.DeviceId, result.UserName,
            result.UserEmail, result.PermissionKeys, string.Empty, string.Empty);

        var changer = world.Get<PasswordChanger>();
        // Different entries give Mismatch. Matching entries give Changed, and the next sign-in
        // with the new password no longer reports MustChangePassword.
        Assert.Equal(PasswordChangeOutcome.Mismatch, await changer.ChangeAfterResetAsync(result.UserId, "propia123", "propia124"));
        Assert.Equal(PasswordChangeOutcome.Changed, await changer.ChangeAfterResetAsync(result.UserId, "propia123", "propia123"));

        var after = await world.Get<LocalAuthService>()
            .AuthenticateAsync(world.OrganizationId, world.DeviceId, cashier.Email, "propia123");
        Assert.False(after!.MustChangePassword);
    }
}
