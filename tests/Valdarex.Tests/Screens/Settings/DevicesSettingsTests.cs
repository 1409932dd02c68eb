/*
 * Covers the equipos tab and the server connection on a host with no licence. The helper first
 * confirms that the connect command stays disabled with the licence reason. It then registers the
 * device directly through ServerConnection against the in-process sync server and opens a fresh
 * screen, which reports itself connected. From there the tests load the device roster, try to
 * revoke the device itself, change the server address, and check the roster and tab when there is
 * no server or no devices permission.
 */
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Views.Settings;
using Xunit;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>
/// The organization's devices on the settings screen's equipos tab, and the connection they
/// rest on. Joining a server needs the multi-device licence and no licence is valid here, so the
/// screen's connect stays shut (asserted); the device is registered through the server connection
/// that command calls, with the same values.
/// </summary>
public sealed class DevicesSettingsTests : IAsyncLifetime
{
    private readonly SettingsScreensHost _host = new();
    /// <summary>
    /// Holds the organization and device ids that the registration in ConnectedAsync sends.
    /// </summary>
    private StoredSession _owner = null!;

    public async Task InitializeAsync() => _owner = await _host.InstallAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>The screen refuses to connect without the licence; the device is then registered as ConnectToServer registers it.</summary>
    private async Task<SettingsViewModel> ConnectedAsync()
    {
        var screen = await _host.OpenAsync();
        Assert.False(screen.ConnectToServerCommand.CanExecute(null));
        // Both checks are made at once: the reason shown is the missing licence, and the screen is
        // still in local mode.
        Assert.Equal(("Str_Settings_Server_NeedsLicense", true), (screen.ConnectBlockedReason, screen.IsLocalMode));

        // The registration uses the install's business name and the owner's ids, the same values
        // the connect command would send.
        var registered = await _host.Get<ServerConnection>().RegisterAsync(
            SettingsScreensHost.ServerUrl, _owner.OrganizationId, "Bodega Sol", _owner.DeviceId);
        Assert.Equal(ServerError.None, registered.Error);
        // A newly opened screen picks up the registration made outside it.
        return await _host.OpenAsync();
    }

    [Fact]
    public async Task A_device_registered_with_the_server_sees_itself_on_the_roster_and_cannot_revoke_itself()
    {
        var screen = await ConnectedAsync();
        screen.SetTabCommand.Execute("equipos");
        Assert.True(screen.IsEquiposTab);
        Assert.True(screen.CanManageDevices);
        Assert.True(screen.IsConnected);

        // The screen builds Roster itself, so it is not null here; loading it asks the server for
        // the organization's devices.
        await screen.Roster!.LoadCommand.ExecuteAsync(null);

        var device = Assert.Single(screen.Roster.Roster!.Devices);
        Assert.True(device.IsThisDevice);
        Assert.Equal(string.Empty, screen.Roster.ErrorText);
        // Revoking its own device is attempted here; the reload below shows that RevokedAt stays
        // null.
        await screen.Roster.RevokeCommand.ExecuteAsync(device);
        await screen.Roster.LoadCommand.ExecuteAsync(null);
        Assert.Null(Assert.Single(screen.Roster.Roster!.Devices).RevokedAt);
    }

    [Fact]
    public async Task A_connected_device_moves_to_a_new_address_and_a_malformed_one_is_refused()
    {
        var screen = await ConnectedAsync();
        Assert.Equal(SettingsScreensHost.ServerUrl, screen.NewServerUrl);

        // An address without a scheme is refused as malformed.
        screen.NewServerUrl = "tienda-norte:5000";
        await screen.ChangeServerAddressCommand.ExecuteAsync(null);
        Assert.Equal("Str_Settings_Server_UrlInvalid", screen.ConnectionResult);

        screen.NewServerUrl = "http://tienda-norte:5000";
        await screen.ChangeServerAddressCommand.ExecuteAsync(null);
        Assert.Equal("Str_Settings_Server_AddressChanged", screen.ConnectionResult);
        Assert.Equal("http://tienda-norte:5000", screen.ConnectedServer);
    }

    [Fact]
    public async Task Without_a_server_the_roster_says_it_needs_one()
    {
        var screen = await _host.OpenAsync();

        // This screen was never registered, so loading the roster fails with the needs-server
        // message and no roster.
        await screen.Roster!.LoadCommand.ExecuteAsync(null);

        Assert.Equal("Str_Devices_NeedsServer", screen.Roster.ErrorText);
        Assert.Null(screen.Roster.Roster);
    }

    [Fact]
    public async Task Without_devices_manage_the_devices_tab_is_not_offered()
    {
        var session = _host.Session;
        // The session is replaced by one holding only settings.manage, which drops the devices
        // permission.
        session.SetSession(session.UserId, session.OrganizationId, session.DeviceId, session.UserName,
            session.UserEmail, ["settings.manage"], string.Empty, string.Empty);

        var screen = await _host.OpenAsync();

        Assert.False(screen.CanManageDevices);
    }
}
