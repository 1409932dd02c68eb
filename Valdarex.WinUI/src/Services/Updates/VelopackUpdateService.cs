/*
 * Checks for, downloads and installs application updates with Velopack from either a web address
 * or a local folder. CheckAsync builds an UpdateManager and wraps it with the found release in a
 * private Handle carried opaquely inside UpdateCheckResult. DownloadAsync and ApplyAndRestart
 * reuse that same manager and release.
 */
using Valdarex.Ui.Core.Services.Updates;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Valdarex.WinUI.Services.Updates;

public sealed class VelopackUpdateService : IUpdateService
{
    private sealed record Handle(UpdateManager Manager, Velopack.UpdateInfo Info);

    /// <summary>
    /// False when Velopack finds no installed version for the running app.
    /// </summary>
    public bool IsInstalled => VelopackLocator.Current.CurrentlyInstalledVersion is not null;

    /// <summary>
    /// Falls back to the assembly version in three parts, such as 1.4.2, and then to 0.0.0.
    /// </summary>
    public string CurrentVersion =>
        VelopackLocator.Current.CurrentlyInstalledVersion?.ToString()
        ?? typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    public async Task<UpdateCheckResult> CheckAsync(string source, CancellationToken ct)
    {
        var manager = new UpdateManager(CreateSource(source));
        var info = await manager.CheckForUpdatesAsync();

        return info is null
            ? UpdateCheckResult.None
            : new UpdateCheckResult(true, info.TargetFullRelease.Version.ToString(), new Handle(manager, info), null);
    }

    public Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        var h = Unpack(update);
        return h.Manager.DownloadUpdatesAsync(h.Info, p => progress.Report(p), ct);
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        var h = Unpack(update);
        h.Manager.ApplyUpdatesAndRestart(h.Info.TargetFullRelease);
    }

    /// <summary>
    /// Only absolute http or https addresses use the web source; anything else, including a
    /// relative path, is treated as a directory.
    /// </summary>
    private static IUpdateSource CreateSource(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? new SimpleWebSource(source)
            : new SimpleFileSource(new DirectoryInfo(source));

    private static Handle Unpack(UpdateCheckResult update) =>
        update.Handle as Handle ?? throw new InvalidOperationException("The update handle was not produced by VelopackUpdateService.");
}
