/*
 * Backs a settings panel that lets the user choose an update source, check it and install what it
 * finds, while the shared coordinator does the real work. The source starts from the device
 * config's effective value, and each later change is written straight back through
 * SetUpdateSource. Check and Install share one busy flag that disables both commands while either
 * runs. AvailableVersion, set from a check result or the coordinator's pending version, drives
 * HasUpdate, the install label and whether Install may run. Refresh re-reads local state without a
 * network call.
 */
using System.Globalization;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>
/// The settings Updates panel: point the app at an update source, check whether a newer
/// package waits there, install it. Thin over the shared <see cref="UpdateCoordinator"/>;
/// it never downloads, verifies or swaps anything itself.
/// </summary>
public partial class UpdatesViewModel : ObservableObject
{
    private readonly UpdateCoordinator _coordinator;
    private readonly DeviceConfigService _deviceConfig;
    private readonly IFilePicker _filePicker;
    private readonly ILocalizationService _loc;
    private readonly IUiDispatcher _ui;

    public UpdatesViewModel(
        UpdateCoordinator coordinator,
        DeviceConfigService deviceConfig,
        IFilePicker filePicker,
        ILocalizationService loc,
        IUiDispatcher ui)
    {
        _coordinator = coordinator;
        _deviceConfig = deviceConfig;
        _filePicker = filePicker;
        _loc = loc;
        _ui = ui;
        // The field is assigned directly rather than through Source, so OnSourceChanged does not
        // fire and the starting value is not written back to the config.
        _source = _deviceConfig.EffectiveUpdateSource;
        _status = string.Empty;
        _availableVersion = string.Empty;
    }

    public bool IsInstalled => _coordinator.IsInstalled;
    /// <summary>
    /// An empty string means no update; for example, a check that returns UpToDate sets it to "",
    /// so this becomes false and Install is disabled.
    /// </summary>
    public bool HasUpdate => AvailableVersion.Length > 0;

    public string VersionText => _coordinator.IsInstalled
        ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_VersionInstalled"), _coordinator.CurrentVersion)
        : _loc.Get("Str_Settings_Updates_VersionDev");

    public string InstallLabel => HasUpdate
        ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_Install"), AvailableVersion)
        : string.Empty;

    /// <summary>Reads the local marker; runs without a network call.</summary>
    public void Refresh()
    {
        // Assigning through the property raises HasUpdate, InstallLabel and both commands'
        // CanExecute, but IsInstalled and VersionText are read from the coordinator, so they need
        // the explicit notifications below.
        AvailableVersion = _coordinator.PendingVersion ?? string.Empty;
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(VersionText));
    }

    [ObservableProperty]
    private string _source;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    [NotifyPropertyChangedFor(nameof(InstallLabel))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private string _availableVersion;

    /// <summary>
    /// Every change, whether typed or picked, is saved to the device config at once, with no checks
    /// here.
    /// </summary>
    partial void OnSourceChanged(string value) => _deviceConfig.SetUpdateSource(value);

    [RelayCommand]
    private async Task BrowseAsync()
    {
        string? folder = await _filePicker.PickFolderAsync();
        // A cancelled or blank pick leaves the current source as it was.
        if (!string.IsNullOrWhiteSpace(folder))
            Source = folder;
    }

    private bool CanCheck() => IsInstalled && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        IsBusy = true;
        Status = _loc.Get("Str_Settings_Updates_Checking");
        try
        {
            UpdateStatus result = await _coordinator.CheckAsync();
            // Only an Available outcome keeps a version; every other outcome, including a failed
            // check, clears it and so disables Install.
            AvailableVersion = result.Outcome == UpdateOutcome.Available ? result.Version ?? string.Empty : string.Empty;
            Status = result.Outcome switch
            {
                UpdateOutcome.NotApplicable => _loc.Get("Str_Settings_Updates_NoSource"),
                UpdateOutcome.UpToDate => _loc.Get("Str_Settings_Updates_UpToDate"),
                UpdateOutcome.Available => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_Found"), result.Version),
                _ => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_CheckFailed"), result.Error),
            };
        }
        finally
        {
            // Running in finally re-enables both commands even if the coordinator throws, and the
            // exception still propagates.
            IsBusy = false;
        }
    }

    private bool CanInstall() => IsInstalled && HasUpdate && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        IsBusy = true;
        // Starts the bar from zero so it does not show the previous run's value.
        Progress = 0;
        Status = _loc.Get("Str_Settings_Updates_BackingUp");
        try
        {
            // The download reports off the UI thread; hop back to it before the bound
            // properties move.
            var progress = new Progress<int>(p => _ = _ui.InvokeAsync(() =>
            {
                // The InvokeAsync task is discarded, so the reporting callback does not wait for
                // the UI update to finish.
                Progress = p;
                Status = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_Downloading"), p);
            }));
            // ConfigureAwait(true) resumes on the captured context, so the Status assignment that
            // follows runs on the UI thread.
            UpdateStatus result = await _coordinator.InstallAsync(progress).ConfigureAwait(true);
            Status = result.Outcome switch
            {
                UpdateOutcome.BackupFailed => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_BackupFailed"), result.Error),
                UpdateOutcome.OtherInstanceOpen => _loc.Get("Str_Settings_Updates_OtherInstanceOpen"),
                UpdateOutcome.DownloadFailed => string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Settings_Updates_DownloadFailed"), result.Error),
                UpdateOutcome.Applying => _loc.Get("Str_Settings_Updates_Restarting"),
                _ => string.Empty,
            };
        }
        finally
        {
            IsBusy = false;
        }
    }
}
