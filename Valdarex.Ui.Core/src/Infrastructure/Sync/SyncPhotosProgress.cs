/*
 * Joined from SyncInitialUpload.2.cs (a repeat of SyncInitialUpload kept out of the build), where
 * this class stands beside the repeat; the snapshot loader writes it and the shell shows it.
 */
namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// Lets a settings window show how far the bulk sync has got.
/// </summary>
public sealed class SyncPhotosProgress
{
    public int Done { get; private set; }
    public int Total { get; private set; }
    public bool Running { get; private set; }

    /// <summary>Raised on the writing thread.</summary>
    public event System.Action? Changed;

    internal void Set(int done, int total, bool running)
    {
        Done = done;
        Total = total;
        Running = running;
        Changed?.Invoke();
    }
}
