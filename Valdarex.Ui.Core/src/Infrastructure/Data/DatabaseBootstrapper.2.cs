using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

public static class DatabaseBootstrapper
{
    /// <summary>
    /// A migration lock left by a crashed/hung run expires after this long.
    /// </summary>
    private static readonly TimeSpan StaleMigrationLock = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Applies any pending EF Core migrations to the database.
    /// Called at startup so the schema is always up-to-date without requiring
    /// a manual delete-and-recreate during development.
    /// </summary>
    public static async Task MigrateAsync(IServiceProvider services)
    {
        using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        StartupTimeline.Mark("migrate: context resolved");
        // A lock held by a run that crashed mid-migration makes every later startup stall
        // and then abort. Recover a stale one before starting. The lock is pure coordination
        // (migrations are idempotent), so clearing a dead one is safe.
        if (db.Database.IsSqlite())
            await ClearStaleMigrationLockAsync(db);

        await db.Database.MigrateAsync();
        StartupTimeline.Mark("migrate: schema up to date");

        // The three backfills below are data fixes, not schema. They're stamped on the
        // DB (PRAGMA user_version) with a per-build id, so they run once each time the binary
        // changes (which is exactly when a fix may need to re-apply) and are skipped after.
        // All three are idempotent, so a stamp that gets invalidated just costs a re-run.
        var stamp = db.Database.IsSqlite() ? BackfillStamp(db) : 0;
        var backfillsNeeded = stamp == 0 || await ReadStampAsync(db) != stamp;

        if (backfillsNeeded)
        {
            await LocationBackfill.RunAsync(services);
            StartupTimeline.Mark("migrate: location backfill");
            await SaleMovementUserBackfill.RunAsync(services);
            StartupTimeline.Mark("migrate: sale movement user backfill");
            await DecimalScaleBackfill.RunAsync(services);
            StartupTimeline.Mark("migrate: decimal scale backfill");

            // Only stamp when the stamp is meaningful (SQLite). On other providers stamp is 0
            // and we just re-run every time.
            if (stamp != 0) await WriteStampAsync(db, stamp);
        }
        else
        {
            StartupTimeline.Mark("migrate: backfills already done for this build");
        }

        await PermissionCatalogSync.RunAsync(services);
        StartupTimeline.Mark("migrate: permission catalog sync");
    }

    /// <summary>
    /// A stamp that changes whenever the binary or the migration set changes — that's when a
    /// shipped fix needs to re-apply — and is stable otherwise. Derived from the assembly
    /// identity (ModuleVersionId is a fresh GUID per build) plus the newest migration id, so it
    /// needs no manual bump and can't drift out of sync with the code.
    ///
    /// Nonzero is significant: PRAGMA user_version is a signed 32-bit int, so the hash is
    /// folded positive and 0 is reserved to mean "unstamped".
    /// </summary>
    private static int BackfillStamp(ValdarexDbContext db)
    {
        // Newest migration in the LOCAL code (the last registered is the newest).
        var migrations = db.Database.GetMigrations();
        var newestMigration = migrations.LastOrDefault() ?? string.Empty;

        var input =
            $"{newestMigration}|{typeof(DatabaseBootstrapper).Module.ModuleVersionId:N}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        var stamp = BitConverter.ToInt32(digest, 0) & int.MaxValue;

        // A hash whose low 31 bits are all zero folds to 0, the reserved "unstamped" marker.
        // If it ever happened, degrade to "every run" rather than "stamp as done".
        return stamp == 0 ? 1 : stamp;
    }

    private static async Task<int> ReadStampAsync(ValdarexDbContext db) =>
        await db.Database
            .SqlQueryRaw<int>("SELECT user_version AS Value FROM pragma_user_version")
            .SingleAsync();

    private static Task WriteStampAsync(ValdarexDbContext db, int stamp) =>
        db.Database.ExecuteSqlRawAsync($"PRAGMA user_version = {stamp.ToString(CultureInfo.InvariantCulture)}");

    /// <summary>
    /// SQLite's EFMigrationsLock has no timeout, and one left by a crashed process makes every
    /// later apply stall and then abort. Clearing a row older than any plausible migration run
    /// is safe — migrations are idempotent — and means a process that died mid-upgrade can never
    /// wedge them forever.
    ///
    /// Best-effort: a table that doesn't exist yet (fresh DB) just throws, and we carry on.
    /// </summary>
    private static async Task ClearStaleMigrationLockAsync(ValdarexDbContext db)
    {
        try
        {
            var cutoff = DateTimeOffset.UtcNow - StaleMigrationLock;
            await db.Database.ExecuteSqlRawAsync(
                """
                DELETE FROM "__EFMigrationsLock"
                WHERE datetime("Timestamp") < datetime({0})
                """,
                cutoff.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        catch (SqliteException)
        {
            // Fresh database (table not created yet) or a provider without the table.
        }
    }
}
