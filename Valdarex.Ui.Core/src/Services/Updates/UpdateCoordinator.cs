using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services.Backup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services.Updates;

/// <param name="Outcome">What the attempt did.</param>
/// <param name="Version">The version involved, where there is one.</param>
/// <param name="Error">The failure message: the offline reason, or the backup failure.</param>
public sealed record UpdateStatus(UpdateOutcome Outcome, string? Version = null, string? Error = null);

/// <summary>
/// Runs the background update check and owns the apply-with-safety-net path.
///
/// Deliberately not an <c>IHostedService</c>. It rides on an ordinary authenticated
/// session, triggered by the Shell once the session has started.
/// </summary>
public sealed class UpdateCoordinator(
    IUpdateService updates,
    DeviceConfigService deviceConfig,
    IServiceScopeFactory scopes,
    ILogger<UpdateCoordinator> logger,
    IInstanceService? instances = null,
    Func<Guid, bool>? isInstanceOpen = null,
    Func<string, CancellationToken, Task<bool>>? backupInstance = null)
{
    private readonly IUpdateService _updates = updates;
    private readonly DeviceConfigService _deviceConfig = deviceConfig;
    private readonly IServiceScopeFactory _scopes = scopes;
    private readonly ILogger<UpdateCoordinator> _logger = logger;
    private readonly IInstanceService? _instances = instances;
    private readonly Func<Guid, bool> _isInstanceOpen = isInstanceOpen ?? InstanceGuard.IsOpen;
    private readonly Func<string, CancellationToken, Task<bool>> _backupInstance =
        backupInstance ?? InstanceBackup.CreateAsync;

    // Cached by CheckAsync: an update newer than the installed one. InstallAsync takes this
    // set rather than re-checking, so applying installs exactly what the admin was shown.
    // Never re-derived from the feed alone, or a release landing mid-session would be
    // installed without having been shown.
    private UpdateCheckResult? _pending;

    /// <summary>Raised when a check finds an update. The string is the version.</summary>
    public event EventHandler<string>? UpdateFound;

    /// <summary>True only when the executable sits under the updater's install root.
    /// A source checkout, or a copy run from anywhere else, is false.</summary>
    public bool IsInstalled => _updates.IsInstalled;

    /// <summary>The installed version, for the settings screen.</summary>
    public string CurrentVersion => _updates.CurrentVersion;

    /// <summary>The update awaiting install, if a check has found one. Null until then,
    /// and after a check that finds none.</summary>
    public string? PendingVersion => _pending?.Version;

    /// <summary>
    /// The Shell's trigger. Unlike <see cref="CheckAsync"/> it never lets a failure
    /// escape: an update check failing must never block the login screen, and an app
    /// that did not start from the updater's install root is simply not applicable.
    /// The admin's "Check now" button uses <see cref="CheckAsync"/> directly and so
    /// sees the failure reason inline instead.
    /// </summary>
    public async Task<UpdateStatus> CheckInBackgroundAsync(CancellationToken ct = default)
    {
        try
        {
            UpdateStatus status = await CheckAsync(ct);
            if (status.Outcome == UpdateOutcome.CheckFailed && _logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Update check skipped: {Error}", status.Error);
            }
            return status;
        }
        catch (Exception ex)
        {
            // CheckAsync already converts known failures. This is the guard that keeps
            // an unexpected one away from the Shell's fire-and-forget call.
            _logger.LogInformation(ex, "Update check failed");
            return new UpdateStatus(UpdateOutcome.CheckFailed, Error: ex.Message);
        }
    }

    /// <summary>
    /// Checks the configured source, raising <see cref="UpdateFound"/> when a newer
    /// version exists. Offline or any feed problem becomes <see cref="UpdateOutcome.CheckFailed"/>:
    /// an outage must never block the app or throw past the caller.
    /// </summary>
    public async Task<UpdateStatus> CheckAsync(CancellationToken ct = default)
    {
        string source = _deviceConfig.EffectiveUpdateSource;

        if (!_updates.IsInstalled)
        {
            // A source checkout, or the exe copied elsewhere. Nothing to say about updating.
            return new UpdateStatus(UpdateOutcome.NotApplicable);
        }

        UpdateCheckResult result;
        try
        {
            result = await _updates.CheckAsync(source.Trim(), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new UpdateStatus(UpdateOutcome.CheckFailed, Error: ex.Message);
        }

        // `Error` is the offline path: the source could not be read.
        if (result.Error is not null)
        {
            return new UpdateStatus(UpdateOutcome.CheckFailed, Error: result.Error);
        }

        if (!result.Available)
        {
            _pending = null;
            return new UpdateStatus(UpdateOutcome.UpToDate);
        }

        _pending = result;
        UpdateFound?.Invoke(this, result.Version ?? string.Empty);
        return new UpdateStatus(UpdateOutcome.Available, Version: result.Version);
    }

    /// <summary>
    /// The install path, with its safety net. None of this is the updater's job:
    ///
    /// 1. Refuse while any other instance is open. Applying from another instance
    ///    closes its database mid-write.
    /// 2. Snapshot every business before taking anything. The updater has no undo, so
    ///    the backup lives here. A failed backup aborts the update, because applying
    ///    without the net is exactly what this refuses.
    /// 3. Download, then hand off and restart. The caller is expected to close the
    ///    application once this returns <see cref="UpdateOutcome.Applying"/>.
    /// </summary>
    public async Task<UpdateStatus> InstallAsync(IProgress<int>? progress, CancellationToken ct = default)
    {
        UpdateCheckResult? update = _pending;
        if (!_updates.IsInstalled || update is null || !update.Available)
        {
            return new UpdateStatus(UpdateOutcome.NotApplicable);
        }

        List<InstanceInfo> others = _instances?.All().Where(i => i.Id != _instances.Current.Id).ToList() ?? [];
        if (others.Any(i => _isInstanceOpen(i.Id)))
        {
            return new UpdateStatus(UpdateOutcome.OtherInstanceOpen, update.Version);
        }

        // Every business, not just ours: the update replaces one application over all of them.
        try
        {
            await using AsyncServiceScope scope = _scopes.CreateAsyncScope();
            IBackupService backup = scope.ServiceProvider.GetRequiredService<IBackupService>();
            await backup.CreateAsync(ct: ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Backup before update failed; the update was not applied");
            return new UpdateStatus(UpdateOutcome.BackupFailed, update.Version, ex.Message);
        }

        foreach (InstanceInfo other in others)
        {
            try
            {
                await _backupInstance(_instances!.FolderOf(other), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Backup of business {Business} before update failed; the update was not applied",
                    other.DisplayName);
                return new UpdateStatus(UpdateOutcome.BackupFailed, update.Version,
                    $"{other.DisplayName}: {ex.Message}");
            }
        }

        try
        {
            await _updates.DownloadAsync(update, progress, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Downloading the update failed");
            return new UpdateStatus(UpdateOutcome.DownloadFailed, update.Version, ex.Message);
        }

        _updates.ApplyAndRestart(update);
        return new UpdateStatus(UpdateOutcome.Applying, update.Version);
    }
}
