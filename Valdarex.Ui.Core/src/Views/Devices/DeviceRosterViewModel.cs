using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Views.Devices;

/// <summary>
/// Backs the Devices page: the enrolled roster with activity, so the owner can see what
/// their licence is paying for and free a seat.
/// </summary>
public sealed partial class DeviceRosterViewModel : ObservableObject
{
    private readonly IDeviceRosterApi _api;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly IDialogService? _dialogs;

    [ObservableProperty] private DeviceRosterDto? _roster;
    [ObservableProperty] private string _errorText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _loaded;

    public DeviceRosterViewModel(
        IDeviceRosterApi api,
        ISessionService session,
        ILocalizationService loc,
        IDialogService? dialogs = null)
    {
        _api = api;
        _session = session;
        _loc = loc;
        _dialogs = dialogs;
    }

    public bool CanManage => _session.Can("devices.manage");

    /// <summary>Count line, raised again whenever the roster changes.</summary>
    public string CountText => Roster is null ? string.Empty : string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        _loc.Get("Str_Devices_Count"), Roster.Active);

    /// <summary>
    /// The expiry line, or the perpetual wording when there is no date. The server
    /// sends null for perpetual; this keeps that distinction the page shows.
    /// </summary>
    public string ExpiryText
    {
        get
        {
            var date = Roster?.LicenseExpiresAt;
            return date is { } d
                ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture)
                : _loc.Get("Str_License_Perpetual");
        }
    }

    partial void OnRosterChanged(DeviceRosterDto? value)
    {
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(ExpiryText));
    }

    [RelayCommand]
    public async Task LoadAsync(CancellationToken ct = default)
    {
        if (!CanManage) return;
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            var result = await _api.GetAsync(ct);
            if (result.Succeeded)
            {
                Roster = result.Value;
            }
            else
            {
                // An unreachable server reads as "needs the server", not "could not
                // load" as if something had broken.
                ErrorText = _loc.Get(result.Error == ServerError.Unreachable
                    ? "Str_Devices_NeedsServer"
                    : ServerErrorKeys.For(result.Error));
            }
            // Only after the call finishes: a load that is still in flight must not
            // look like an established-but-empty roster.
            Loaded = true;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Revokes one device after a prominent confirm, then reloads.
    /// </summary>
    [RelayCommand]
    public async Task RevokeAsync(RosterDeviceDto? device)
    {
        if (device is null || !CanManage || device.IsThisDevice || device.RevokedAt is not null)
            return;

        if (_dialogs is not null && !await _dialogs.ConfirmAsync(
            _loc.Get("Str_Devices_RevokeTitle"),
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                _loc.Get("Str_Devices_RevokeMessage"), device.Name),
            _loc.Get("Str_Devices_Revoke"),
            destructive: true)) return;

        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            var error = await _api.RevokeAsync(device.Id);
            if (error != ServerError.None)
            {
                ErrorText = _loc.Get(error == ServerError.Unreachable
                    ? "Str_Devices_NeedsServer"
                    : ServerErrorKeys.For(error));
                return;
            }
        }
        finally { IsBusy = false; }

        // Reread rather than patching the local row: the count and the expiry may
        // have moved with this revoke.
        await LoadAsync();
    }
}
