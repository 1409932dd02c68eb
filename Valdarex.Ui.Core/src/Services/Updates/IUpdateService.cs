/*
 * Checks for, downloads and applies updates. UpdateOutcome names where an attempt ended.
 * CheckAsync returns an UpdateCheckResult, and that same result is handed to DownloadAsync and
 * then to ApplyAndRestart. Several outcomes mark attempts that stopped before anything was
 * applied.
 */
namespace Valdarex.Ui.Core.Services.Updates;

/// <summary>Checks for, downloads and applies app updates.</summary>
public interface IUpdateService
{
    /// <summary>
    /// Together with CurrentVersion, this describes the running app rather than any update.
    /// </summary>
    bool IsInstalled { get; }

    string CurrentVersion { get; }

    Task<UpdateCheckResult> CheckAsync(string source, CancellationToken ct);

    /// <summary>
    /// Takes the result CheckAsync returned, so a check must come first; progress is reported as an
    /// int.
    /// </summary>
    Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct);

    /// <summary>
    /// Synchronous, and takes the same result once more.
    /// </summary>
    void ApplyAndRestart(UpdateCheckResult update);
}

/// <summary>What an update attempt came to.</summary>
public enum UpdateOutcome
{
    /// <summary>Nothing to do and nothing to report.</summary>
    NotApplicable,

    /// <summary>The app is current.</summary>
    UpToDate,

    /// <summary>A newer version is on the server.</summary>
    Available,

    /// <summary>The catalog could not be read. The app keeps running on what it has.</summary>
    CheckFailed,

    /// <summary>The pre-update backup failed, so nothing was downloaded.</summary>
    BackupFailed,

    /// <summary>
    /// Another installation is running, so this one withdrew before the pre-update backup and
    /// the download.
    /// </summary>
    OtherInstanceOpen,

    /// <summary>
    /// The update is being applied.
    /// </summary>
    Applying,

    /// <summary>
    /// The update package could not be downloaded; nothing was applied and the machine is unchanged.
    /// Distinct from <see cref="CheckFailed"/>, which is "the catalogue could not be read".
    /// </summary>
    DownloadFailed,
}
