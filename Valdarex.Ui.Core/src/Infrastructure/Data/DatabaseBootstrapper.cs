/*
 * Brings the database to the current schema at startup, then runs data backfills and repairs. On
 * SQLite, MigrateAsync first deletes a migration lock left by a dead process, then applies
 * migrations. The once-per-build backfills run only when the stamp stored in SQLite's user_version
 * differs from one hashed from the latest migration name and this assembly's module version id.
 * The stamp is written only after those backfills succeed. The lot date, product pack and
 * permission catalog steps after them run on every launch.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Infrastructure.Data;

public static class DatabaseBootstrapper
{
    /// <summary>
    /// A migration lock is expected for about a second, so two minutes is far more than
    /// any working process will hold one — a holder that long is a dead one.
    /// </summary>
    private static readonly TimeSpan StaleMigrationLock = TimeSpan.FromMinutes(2);

    public static async Task MigrateAsync(IServiceProvider services)
    {
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        StartupTimeline.Mark("migrate: context resolved");

        // A migration interrupted mid-flight leaves its lock row behind, and every
        // launch would then wait on it. A lock older than StaleMigrationLock is dead.
        if (db.Database.IsSqlite())
            await ClearStaleMigrationLockAsync(db);

        await db.Database.MigrateAsync();
        StartupTimeline.Mark("migrate: schema up to date");

        // The code-side backfills are idempotent, so once they have run against
        // this database for a given build they have nothing left to do. They are
        // gated on a stamp of the latest migration plus the build id, stored in
        // the database: the cost runs once per build instead of once per launch.
        //
        // SQLite-only because the stamp is kept in a PRAGMA. Elsewhere the
        // backfills run unconditionally, which is correct, just slower.
        var stamp = db.Database.IsSqlite() ? BackfillStamp(db) : 0;
        // A stamp of 0 means the provider is not SQLite. A fresh SQLite database reads
        // user_version 0, which a computed stamp never equals, so its first launch runs the
        // backfills.
        if (stamp == 0 || await ReadStampAsync(db) != stamp)
        {
            await LocationBackfill.RunAsync(services);
            StartupTimeline.Mark("migrate: location backfill");
            await SaleMovementUserBackfill.RunAsync(services);
            StartupTimeline.Mark("migrate: sale movement user backfill");
            await DecimalScaleBackfill.RunAsync(services);
            StartupTimeline.Mark("migrate: decimal scale backfill");
            // Before the post-login sync: see CostSheetCurrentRepair for why late
            // means the duplicate comes back.
            await CostSheetCurrentRepair.RunAsync(services);
            StartupTimeline.Mark("migrate: cost sheet current repair");
            // Only once they've all run: a throw before this leaves the stamp
            // unwritten, and the next launch re-runs the lot. Writing it first
            // would strand a partially-backfilled database behind a stamp that
            // claims the work is done.
            if (stamp != 0) await WriteStampAsync(db, stamp);
        }
        else
        {
            StartupTimeline.Mark("migrate: backfills already done for this build");
        }
        // These three steps sit outside the stamp gate and run on every launch, in this order.
        await LotDateBackfill.RunAsync(services);
        StartupTimeline.Mark("migrate: lot date backfill");
        await ProductPackBackfill.RunAsync(services);
        StartupTimeline.Mark("migrate: sales presentations as products");
        await PermissionCatalogSync.RunAsync(services);
        StartupTimeline.Mark("migrate: permission catalog sync");
    }

    /// <summary>
    /// A nonzero number that changes when either the latest migration or the
    /// app assembly's build id changes.
    /// </summary>
    private static int BackfillStamp(ValdarexDbContext db)
    {
        // A database with no migrations contributes an empty name, so only the build id varies the
        // key.
        var last = db.Database.GetMigrations().LastOrDefault() ?? string.Empty;
        var key = $"{last}|{typeof(DatabaseBootstrapper).Module.ModuleVersionId:N}";
        // Reads the first four bytes of the SHA-256 hash as an int and masks off the sign bit,
        // giving 0 to int.MaxValue. A result of 0 is then mapped to 1, because 0 means no stamp.
        var hash = BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(key)))
                   & int.MaxValue;
        return hash == 0 ? 1 : hash;
    }

    /// <summary>The stamp lives in SQLite's user_version PRAGMA, not in a table.</summary>
    private static async Task<int> ReadStampAsync(ValdarexDbContext db) =>
        await db.Database
                .SqlQueryRaw<int>("SELECT user_version AS Value FROM pragma_user_version")
                .SingleAsync();

    private static Task WriteStampAsync(ValdarexDbContext db, int stamp) =>
        // A PRAGMA takes no parameters; the value is an integer formatted
        // invariantly, so there is nothing to inject.
        db.Database.ExecuteSqlRawAsync(
            "PRAGMA user_version = " + stamp.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static async Task ClearStaleMigrationLockAsync(ValdarexDbContext db)
    {
        try
        {
            // Example: with the clock at 12:05:00 the cutoff is 12:03:00, so a lock stamped
            // 12:02:30 is deleted and one stamped 12:04:00 is kept.
            var cutoff = DateTimeOffset.UtcNow - StaleMigrationLock;
            // The cutoff is formatted like SQLite's datetime() output so both sides compare in the
            // same form, and {0} is sent as a parameter, not spliced into the text.
            await db.Database.ExecuteSqlRawAsync(
                """
                DELETE FROM "__EFMigrationsLock"
                WHERE datetime("Timestamp") < datetime({0})
                """,
                cutoff.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (SqliteException)
        {
            // No lock table (fresh database, nothing ever migrated) is the normal case.
        }
    }
}
