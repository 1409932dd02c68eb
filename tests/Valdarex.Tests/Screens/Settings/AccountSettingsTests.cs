/*
 * Drives the settings screen's account section through the shared settings host. It covers a
 * password change that succeeds, one refused for a wrong current password, and a business icon
 * picked from a temporary file that is either a real PNG or plain text. Each test opens its screen
 * from a fresh container scope. The icon picker reads its path from the lines queued with Types,
 * so Types must run before the command. Success is confirmed through LocalAuthService and
 * BusinessIconService, not only through what the screen shows.
 */
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services.Branding;
using Xunit;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>Changing one's own password on the settings screen; the business icon picked from a file.</summary>
public sealed class AccountSettingsTests : IAsyncLifetime
{
    private readonly SettingsScreensHost _host = new();
    /// <summary>
    /// Set by InitializeAsync to the session the install returns. Its organization and device ids
    /// are the ones sign-in is checked against.
    /// </summary>
    private StoredSession _owner = null!;

    /// <summary>
    /// xUnit builds a new instance of this class for each test and runs this first, so every test
    /// starts from its own freshly installed database.
    /// </summary>
    public async Task InitializeAsync() => _owner = await _host.InstallAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task A_changed_password_is_the_one_that_signs_in()
    {
        var screen = await _host.OpenAsync();
        // secreto-123 is the administrator password the host's install sets, so this current
        // password is accepted.
        screen.CurrentPassword = "secreto-123";
        screen.NewPassword = "nueva-clave-7";
        screen.ConfirmPassword = "nueva-clave-7";

        await screen.ChangePasswordCommand.ExecuteAsync(null);

        Assert.Equal("Str_Settings_PasswordChanged", screen.PasswordStatusMessage);
        // After a successful change the current password field is emptied.
        Assert.Equal(string.Empty, screen.CurrentPassword);
        using var scope = _host.Services.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<LocalAuthService>();
        // The sign-ins go through a new scope's LocalAuthService, so they read what was stored
        // rather than anything the screen holds. The new password must sign in and the old one
        // must not.
        Assert.NotNull(await auth.AuthenticateAsync(_owner.OrganizationId, _owner.DeviceId, "ana@example.com", "nueva-clave-7"));
        Assert.Null(await auth.AuthenticateAsync(_owner.OrganizationId, _owner.DeviceId, "ana@example.com", "secreto-123"));
    }

    [Fact]
    public async Task A_wrong_current_password_is_said_and_what_was_typed_stays()
    {
        var screen = await _host.OpenAsync();
        // otra is not the installed password, so the change must be refused.
        screen.CurrentPassword = "otra";
        screen.NewPassword = "nueva-clave-7";
        screen.ConfirmPassword = "nueva-clave-7";

        await screen.ChangePasswordCommand.ExecuteAsync(null);

        Assert.True(screen.HasPasswordError);
        Assert.Equal("Str_Settings_CurrentPasswordIncorrect", screen.PasswordErrorMessage);
        // The new password the user typed is kept on the screen after the refusal.
        Assert.Equal("nueva-clave-7", screen.NewPassword);
    }

    [Fact]
    public async Task A_picked_picture_becomes_the_business_icon_as_a_square()
    {
        var screen = await _host.OpenAsync();
        // A unique name keeps concurrent runs from writing the same temporary file.
        var file = Path.Combine(Path.GetTempPath(), $"icon-{Guid.NewGuid():N}.png");
        // The picture is 300 by 200, not square; the stored icon must come out 256 by 256.
        using (var picture = new SKBitmap(300, 200))
        {
            picture.Erase(SKColors.SteelBlue);
            await File.WriteAllBytesAsync(file, picture.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // The file path is queued as the answer the icon picker reads.
        _host.Types(file);

        await screen.ChangeBusinessIconCommand.ExecuteAsync(null);

        File.Delete(file);
        Assert.Equal(string.Empty, screen.BusinessIconError);
        // A newly opened screen shows that the icon was stored, not just set on this screen.
        Assert.True((await _host.OpenAsync()).HasCustomBusinessIcon);
        using var stored = SKBitmap.Decode(await _host.Get<BusinessIconService>().GetPngAsync());
        Assert.Equal((256, 256), (stored.Width, stored.Height));
    }

    [Fact]
    public async Task A_file_that_is_no_picture_leaves_the_business_icon_and_says_so()
    {
        var screen = await _host.OpenAsync();
        var file = Path.Combine(Path.GetTempPath(), $"icon-{Guid.NewGuid():N}.png");
        await File.WriteAllTextAsync(file, "no picture");
        // The path of a text file is queued, so the picker gets a file that cannot be decoded as a
        // picture.
        _host.Types(file);

        await screen.ChangeBusinessIconCommand.ExecuteAsync(null);

        File.Delete(file);
        Assert.Equal("Str_Settings_BusinessIcon_Invalid", screen.BusinessIconError);
        // The refused file leaves the business without a custom icon.
        Assert.False(screen.HasCustomBusinessIcon);
    }
}
