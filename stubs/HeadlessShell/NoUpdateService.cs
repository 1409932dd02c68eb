/*
 * Stands in for Valdarex.WinUI's VelopackUpdateService (IUpdateService): a program run from its sources is not
 * an installed release, so there is nothing to check, download or apply, and it says so.
 */
using Valdarex.Ui.Core.Services.Updates;

namespace Valdarex.HeadlessShell;

public sealed class NoUpdateService : IUpdateService
{
    public bool IsInstalled => false;

    public string CurrentVersion =>
        typeof(NoUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public Task<UpdateCheckResult> CheckAsync(string source, CancellationToken ct) =>
        Task.FromResult(UpdateCheckResult.Failed("Updates are not available in the stand-in shell."));

    public Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct) =>
        throw new NotSupportedException("Updates are not available in the stand-in shell.");

    public void ApplyAndRestart(UpdateCheckResult update) =>
        throw new NotSupportedException("Updates are not available in the stand-in shell.");
}
