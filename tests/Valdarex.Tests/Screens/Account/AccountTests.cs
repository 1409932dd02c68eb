/*
 * Exercises the account screen and the services behind it against a started AccountWorld. Each
 * test signs a user in, takes the view model or service it checks from the world, and disposes the
 * world at the end. The tests cover saving profile, password, PIN and language, the rules for
 * passwords and PINs, and clearing the stored session on a password change.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Account;
using Xunit;

namespace Valdarex.Tests.Screens.Account;

/// <summary>
/// Tests in one xUnit collection run one after another, not in parallel with each other.
/// </summary>
[Collection(AccountCollection.Name)]
public class AccountTests
{
    [Fact]
    public async Task My_account_saves_profile_password_pin_and_language()
    {
        using var world = await AccountWorld.StartAsync();
        var me = await world.SignInNewUserAsync("Cashier");
        var vm = world.Get<AccountViewModel>();
        await vm.LoadAsync();
        Assert.StartsWith("Cashier", vm.FullName);
        // A new user starts in Spanish and without a PIN.
        Assert.Equal("es", vm.SelectedLanguage);
        Assert.False(vm.HasPin);

        vm.FullName = "Ana María";
        vm.JobTitle = "Directora";
        await vm.SaveProfileCommand.ExecuteAsync(null);

        vm.CurrentPassword = AccountWorld.Password;
        vm.NewPassword = vm.ConfirmPassword = "otraClave7";
        await vm.ChangePasswordCommand.ExecuteAsync(null);
        // An empty error message is how the view model shows the change succeeded.
        Assert.Equal(string.Empty, vm.ErrorMessage);

        // The PIN is guarded by the account password, so the one just set is the current one here.
        vm.PinCurrentPassword = "otraClave7";
        vm.NewPin = "2580";
        await vm.SavePinCommand.ExecuteAsync(null);
        Assert.True(vm.HasPin);

        vm.SelectedLanguage = "en";
        // Choosing a language applies it at once, without any save command.
        Assert.Equal("en", world.Get<ILocalizationService>().CurrentLanguage);

        // A second view model is loaded to read back what was stored.
        var again = world.Get<AccountViewModel>();
        await again.LoadAsync();
        Assert.Equal("Ana María", again.FullName);
        Assert.Equal("Directora", again.JobTitle);
        Assert.Equal("en", again.SelectedLanguage);
        Assert.True(again.HasPin);

        var auth = world.Get<LocalAuthService>();
        // After the change the old password no longer authenticates and the new one does.
        Assert.Null(await auth.AuthenticateAsync(world.OrganizationId, world.DeviceId, me.Email, AccountWorld.Password));
        Assert.NotNull(await auth.AuthenticateAsync(world.OrganizationId, world.DeviceId, me.Email, "otraClave7"));
    }

    [Fact]
    public async Task A_password_change_needs_the_current_one_six_characters_and_a_matching_confirmation()
    {
        using var world = await AccountWorld.StartAsync();
        await world.SignInNewUserAsync("Cashier");
        var changer = world.Get<PasswordChanger>();

        // Each call breaks one rule: a wrong current password, "corta" at five characters, and a
        // confirmation differing in its last character.
        Assert.Equal(PasswordChangeOutcome.CurrentIncorrect, await changer.ChangeAsync("equivocada", "nuevaClave", "nuevaClave"));
        Assert.Equal(PasswordChangeOutcome.TooShort, await changer.ChangeAsync(AccountWorld.Password, "corta", "corta"));
        Assert.Equal(PasswordChangeOutcome.Mismatch, await changer.ChangeAsync(AccountWorld.Password, "nuevaClave", "nuevaClav3"));

        var vm = world.Get<AccountViewModel>();
        vm.CurrentPassword = "equivocada";
        vm.NewPassword = vm.ConfirmPassword = "nuevaClave";
        await vm.ChangePasswordCommand.ExecuteAsync(null);
        // The view model shows the outcome as this Str_ string.
        Assert.Equal("Str_Settings_CurrentPasswordIncorrect", vm.ErrorMessage);
    }

    [Fact]
    public async Task A_pin_is_four_to_six_digits_not_a_run_nor_one_digit_and_needs_the_password()
    {
        using var world = await AccountWorld.StartAsync();
        await world.SignInNewUserAsync("Cashier");
        var pins = world.Get<PinManager>();

        // The rejections are: a wrong password, then three digits, a letter and seven digits for
        // shape. Then one repeated digit, an ascending run and a descending run are rejected as
        // trivial.
        Assert.Equal(PinChangeOutcome.CurrentIncorrect, await pins.SetOwnAsync("equivocada", "2580"));
        Assert.Equal(PinChangeOutcome.BadShape, await pins.SetOwnAsync(AccountWorld.Password, "258"));
        Assert.Equal(PinChangeOutcome.BadShape, await pins.SetOwnAsync(AccountWorld.Password, "25a0"));
        Assert.Equal(PinChangeOutcome.BadShape, await pins.SetOwnAsync(AccountWorld.Password, "2580123"));
        Assert.Equal(PinChangeOutcome.Trivial, await pins.SetOwnAsync(AccountWorld.Password, "7777"));
        Assert.Equal(PinChangeOutcome.Trivial, await pins.SetOwnAsync(AccountWorld.Password, "3456"));
        Assert.Equal(PinChangeOutcome.Trivial, await pins.SetOwnAsync(AccountWorld.Password, "98765"));
        // None of the rejected attempts stored a PIN.
        Assert.False(await pins.HasOwnPinAsync());

        // Six digits that are neither a run nor one repeated digit are accepted.
        Assert.Equal(PinChangeOutcome.Saved, await pins.SetOwnAsync(AccountWorld.Password, "258013"));
        Assert.True(await pins.HasOwnPinAsync());
    }

    [Fact]
    public async Task A_password_change_ends_the_stored_session_that_the_next_start_would_restore()
    {
        using var world = await AccountWorld.StartAsync();
        var tokens = world.Get<LocalTokenStore>();
        Assert.Equal(world.OwnerId, tokens.Load()!.UserId); // the install wizard's stored session
        var owner = await world.Get<LocalAuthService>().LoadResultAsync(world.OrganizationId, world.DeviceId, world.OwnerId);
        // Puts the owner into the current session, so the password change below applies to the
        // owner.
        world.Session.SetSession(owner!.UserId, owner.OrganizationId, owner.DeviceId, owner.UserName, owner.UserEmail,
            owner.PermissionKeys, string.Empty, string.Empty);

        var changer = world.Get<PasswordChanger>();
        Assert.Equal(PasswordChangeOutcome.Changed, await changer.ChangeAsync(AccountWorld.Password, "otraDueña1", "otraDueña1"));
        // The change removes the stored session that a later start would restore.
        Assert.Null(tokens.Load());

        // Changing back works with the new password as the current one, and the session set above
        // still serves it.
        Assert.Equal(PasswordChangeOutcome.Changed, await world.Get<PasswordChanger>().ChangeAsync("otraDueña1", AccountWorld.Password, AccountWorld.Password));
    }
}
