using Microsoft.Data.Sqlite;

namespace Valdarex.Ui.Core.Services.Backup;

/// <summary>
/// Snapshots of a <b>retired instance</b>, taken before deleting or resetting one.
///
/// The main backup service only reaches the database of the live instance, so
/// it cannot back up a retired one. This does: it works against the file on
/// disk.
/// </summary>
public static class InstanceBackup
{
    /// <summary>
    /// Writes <c>manual-&lt;timestamp&gt;.db</c> into the instance's own backups
    /// folder. Returns <c>false</c> when there is no database to back up.
    /// </summary>
    public static async Task<bool> CreateAsync(string instanceFolder,
        CancellationToken ct = default)
    {
        var source = Path.Combine(instanceFolder, "valdarex.db");
        if (!File.Exists(source)) return false;

        var backups = Path.Combine(instanceFolder, "backups");
        Directory.CreateDirectory(backups);

        var target = Path.Combine(backups,
            $"manual-{DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}.db");

        // Pooling off so that disposing the connections really closes the files
        // rather than returning them to the pool.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = source,
            // No ReadWriteCreate: this must fail on a missing file rather than
            // plant an empty database inside a folder being deleted. Read-only,
            // because the live file belongs to whoever is using it — and it is
            // the instance's last remaining copy, so it must not even be
            // checkpointed. A checkpoint is allowed to shrink the source,
            // which would partially destroy the one thing this call protects.
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();

        await using var src = new SqliteConnection(connectionString);
        await src.OpenAsync(ct);

        // Writing the brand-new target file cannot touch the source.
        await using var dst = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
        await dst.OpenAsync(ct);

        src.BackupDatabase(dst);

        return true;
    }
}
