/*
 * Checks for, downloads and applies application updates through Velopack. CheckAsync builds a new
 * UpdateManager for the given source. When an update exists, it stores that manager and its
 * UpdateInfo in a private Handle record inside the result. DownloadAsync and ApplyAndRestart
 * unpack that handle and reuse the same manager, so they only accept results produced by this
 * class's CheckAsync.
 */
using System.Threading;

using Velopack;
using Velopack.Sources;

using Valdarex.Ui.Core.Services.Updates;
using Velopack.Locators;

namespace Valdarex.WinUI.Services.Updates;

/// <summary>
/// Velopack-backed <see cref="IUpdateService"/>. The same <c>UpdateManager</c> instance that
/// performed the check must be the one that applies the restart, so the handle threaded
/// through <see cref="UpdateCheckResult.Handle"/> carries that pairing.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    public bool IsInstalled
    {
        get
        {
            return !(VelopackLocator.Current.CurrentlyInstalledVersion == null);
        }
    }

    public string CurrentVersion
    {
        get
        {
            // Falls back to the assembly version in three parts (for example 1.2.3), then to
            // "0.0.0".
            return VelopackLocator.Current.CurrentlyInstalledVersion?.ToString() ?? typeof(VelopackUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    public async Task<UpdateCheckResult> CheckAsync(string source, CancellationToken ct)
    {
        var manager = new UpdateManager(CreateSource(source));
        var info = await manager.CheckForUpdatesAsync();

        // A null UpdateInfo means no update is available, which maps to UpdateCheckResult.None.
        return info is null
            ? UpdateCheckResult.None
            : new UpdateCheckResult(true, info.TargetFullRelease.Version.ToString(), new Handle(manager, info));
    }

    public Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        var (manager, info) = Unpack(update);

        return manager.DownloadUpdatesAsync(info, progress.Report, ct);
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        var (manager, info) = Unpack(update);

        manager.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }

    private static IUpdateSource CreateSource(string source)
    {
        // Only absolute http or https URIs use the web source; anything else, such as
        // "C:\releases", is read as a local directory.
        return Uri.TryCreate(source, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? new SimpleWebSource(source)
            : new SimpleFileSource(new DirectoryInfo(source));
    }

    private static Handle Unpack(UpdateCheckResult update)
    {
        // Throws when the handle is null or is of another type.
        return update.Handle as Handle
            ?? throw new InvalidOperationException("The update handle was not produced by VelopackUpdateService.");
    }

    private sealed record Handle(UpdateManager Manager, UpdateInfo Info);
}
