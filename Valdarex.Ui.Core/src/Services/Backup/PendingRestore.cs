using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.Ui.Core.Services.Backup;

/// <summary>
/// Applies a staged restore.
///
/// SQLite cannot have a live database swapped out from under it: the connection
/// held in the process pool, the WAL sidecars and the open transaction log all
/// belong to the old file. The only reliable moment to replace the database is
/// before anything has opened it, which means performing the replacement from
/// the composition root ahead of the first connection.
/// </summary>
public static class PendingRestore
{
    /// <returns><c>true</c> when a staged backup was applied and the database replaced.</returns>
    public static bool Apply()
    {
        if (!File.Exists(InstanceLocation.PendingRestorePath)) return false;

        InstanceLocation.EnsureDirectories();

        // Keep the displaced database: a restore is the one operation that can
        // cost the operator a day's work, so it must be recoverable by hand.
        if (File.Exists(InstanceLocation.DatabasePath))
        {
            File.Copy(InstanceLocation.DatabasePath, InstanceLocation.ReplacedByRestorePath, overwrite: true);
            if (File.Exists(InstanceLocation.DatabasePath + "-wal"))
                File.Copy(InstanceLocation.DatabasePath + "-wal", InstanceLocation.ReplacedByRestorePath + "-wal", overwrite: true);
            else
                DeleteIfExists(InstanceLocation.ReplacedByRestorePath + "-wal");
        }

        // Orphaned sidecars from the old database would be replayed onto the new
        // one and corrupt it.
        DeleteIfExists(InstanceLocation.DatabasePath + "-wal");
        DeleteIfExists(InstanceLocation.DatabasePath + "-shm");

        File.Move(InstanceLocation.PendingRestorePath, InstanceLocation.DatabasePath, overwrite: true);
        return true;
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
