using Valdarex.Ui.Core.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services.Backup;

/// <summary>
/// Creates, lists, prunes and validates database backups.
///
/// Backups are taken with SQLite's own online-backup API rather than by copying
/// the file. The database runs in WAL mode, so the committed data lives partly
/// in the <c>-wal</c> sidecar and a plain file copy would silently drop whatever
/// has not been checkpointed yet. The backup API produces a single self-contained
/// file that contains everything as of the moment it ran, even while the
/// application is writing.
/// </summary>
public class BackupService : IBackupService
{
    private readonly ValdarexDbContext db;
    private readonly BackupPaths paths;
    private readonly ILogger<BackupService> log;

    /// <summary>Number of automatic backups retained; older ones are pruned.</summary>
    private const int KeepCount = 10;

    /// <summary>An automatic backup is taken at most once per day.</summary>
    private static readonly TimeSpan AutomaticInterval = TimeSpan.FromDays(1);

    // The timestamp sorts lexicographically, which keeps listing and pruning
    // independent of the file system's idea of "last modified".
    private const string AutomaticPrefix = "auto";
    private const string ManualPrefix = "manual";
    private const string TimestampFormat = "yyyyMMdd-HHmmss";

    public BackupService(ValdarexDbContext db, BackupPaths paths, ILogger<BackupService> log)
    {
        this.db = db;
        this.paths = paths;
        this.log = log;
    }

    public async Task<BackupFile> CreateAsync(bool automatic = false,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(paths.BackupsDirectory);

        var createdAt = DateTime.Now;
        var name = $"{(automatic ? AutomaticPrefix : ManualPrefix)}-" +
                   $"{createdAt.ToString(TimestampFormat, System.Globalization.CultureInfo.InvariantCulture)}.db";
        var path = Path.Combine(paths.BackupsDirectory, name);

        var source = (SqliteConnection)db.Database.GetDbConnection();

        // The EF connection is usually already open; it is opened here only if
        // it is not, and left open afterwards.
        if (source.State != System.Data.ConnectionState.Open) await source.OpenAsync(ct);

        // A tiny standalone target, then one online copy from the live
        // database into it. The page content is moved exactly as stored, so
        // the file never needs the WAL sidecar to make sense.
        var destination = new SqliteConnection($"Data Source={path};Pooling=False");
        await using var target = destination;
        await destination.OpenAsync(ct);

        source.BackupDatabase(destination);

        log.LogInformation("Backup written to {Path}", path);

        return new BackupFile(path, createdAt, new FileInfo(path).Length, automatic);
    }

    public IReadOnlyList<BackupFile> List()
    {
        if (!Directory.Exists(paths.BackupsDirectory)) return [];

        return Directory.EnumerateFiles(paths.BackupsDirectory, "*.db")
            .Select(TryDescribe)
            .Where(b => b is not null)
            .Select(b => b!)
            .OrderByDescending(b => b.CreatedAt)
            .ToList();
    }

    public async Task<BackupValidation> ValidateAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return new(BackupProblem.FileMissing, path);

        try
        {
            // Read-only: validating a candidate must never create a WAL sidecar
            // next to a file the user may be about to restore.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            await using var _ = connection;
            await connection.OpenAsync(ct);

            var tables = await ReadStringsAsync(connection,
                "SELECT name FROM sqlite_master WHERE type='table'", ct);

            if (!tables.Contains("__EFMigrationsHistory") || !tables.Contains("change_log"))
                return new(BackupProblem.NotAValdarexDatabase);

            var applied = await ReadStringsAsync(connection,
                "SELECT MigrationId FROM __EFMigrationsHistory", ct);

            var known = db.Database.GetMigrations().ToHashSet();
            var unknown = applied.Where(m => !known.Contains(m)).ToList();

            return unknown.Count > 0
                ? new(BackupProblem.FromNewerVersion, unknown[^1])
                : BackupValidation.Ok;
        }
        catch (SqliteException ex)
        {
            log.LogWarning(ex, "Backup candidate {Path} could not be read", path);
            return new(BackupProblem.NotReadable, ex.Message);
        }
    }

    public async Task<BackupValidation> StageRestoreAsync(string path,
        CancellationToken ct = default)
    {
        var validation = await ValidateAsync(path, ct);
        if (!validation.IsValid) return validation;

        Directory.CreateDirectory(Path.GetDirectoryName(paths.PendingRestorePath)!);
        File.Copy(path, paths.PendingRestorePath, overwrite: true);

        log.LogInformation("Restore staged from {Path}; applies on next startup", path);
        return validation;
    }

    public async Task<BackupFile?> CreateAutomaticIfDueAsync(CancellationToken ct = default)
    {
        var newest = List().FirstOrDefault();
        if (newest is not null && DateTime.Now - newest.CreatedAt < AutomaticInterval)
            return null;

        var backup = await CreateAsync(automatic: true, ct);
        Prune();
        return backup;
    }

    /// <summary>
    /// Removes automatic backups beyond the newest <see cref="KeepCount"/>.
    /// Manual backups are never removed: the only copy that was taken right
    /// before a risky operation must outlive the routine retention policy.
    /// </summary>
    private void Prune()
    {
        foreach (var stale in List().Where(b => b.IsAutomatic).Skip(KeepCount))
        {
            try
            {
                File.Delete(stale.Path);
                log.LogInformation("Pruned old backup {Path}", stale.Path);
            }
            catch (IOException ex)
            {
                log.LogWarning(ex, "Could not prune {Path}", stale.Path);
            }
        }
    }

    private static BackupFile? TryDescribe(string path)
    {
        var parts = Path.GetFileNameWithoutExtension(path).Split('-', 2);
        if (parts.Length != 2) return null;

        var automatic = parts[0] == AutomaticPrefix;
        if (!automatic && parts[0] != ManualPrefix) return null;

        if (!DateTime.TryParseExact(parts[1], TimestampFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var createdAt))
            return null;

        return new BackupFile(path, createdAt, new FileInfo(path).Length, automatic);
    }

    private static async Task<HashSet<string>> ReadStringsAsync(SqliteConnection connection,
        string sql, CancellationToken ct)
    {
        var results = new HashSet<string>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(reader.GetString(0));
        return results;
    }
}
