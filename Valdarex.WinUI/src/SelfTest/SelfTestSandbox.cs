using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Infrastructure;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Valdarex.WinUI.SelfTest;

/// Gives a self-test a private copy of an installation to work on.
///
/// The sandbox points the `InstanceLocation` overrides at a temporary directory
/// and only ever *copies out* of the real root. Everything a self-test writes
/// dies with the directory.
public sealed class SelfTestSandbox : IDisposable
{
    public const string LicenseFileSwitch = "--self-test-license";

    /// Which real installation to borrow. Without it the sandbox creates and
    /// seeds a fresh instance; with it, it copies that instance.
    public const string InstanceSwitch = "--self-test-instance";

    /// Files the real root contributes beside the database.
    private static readonly string[] CarriedFiles = ["device.json", "server.json", "session.json", "license.json", "time_anchor.dat"];

    /// Removes the drawer widths and the business icon from the copied settings.
    private static void ForgetHandsOnPreferences(string copy)
    {
        SqliteConnectionStringBuilder builder = new() { DataSource = copy, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
        using SqliteConnection connection = new(builder.ToString());
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM settings WHERE (\"Group\" = 'ui' AND \"Name\" LIKE 'drawer_width:%') OR (\"Group\" = 'app' AND \"Name\" = 'business_icon')";
        command.ExecuteNonQuery();
    }

    /// The real root's fingerprint, taken when the sandbox was created.
    public static string RealFingerprintAtStart { get; private set; } = null!;

    /// Last-write ticks and length of every file the real root holds for its
    /// instances, or "missing" for each one that is absent.
    public static string FingerprintReal()
    {
        string root = InstanceLocation.RealRoot;
        List<string> files = [Describe(Path.Combine(root, "instances.json"))];

        List<string> directories = [root];
        if (InstanceRegistry.Peek(root) is { } list)
            directories.AddRange(list.Select(i => Path.Combine(root, i.Folder)));

        foreach (string directory in directories)
            foreach (string name in CarriedFiles.Append("valdarex.db").Append("device-register.json"))
                files.Add(Describe(Path.Combine(directory, name)));

        return string.Join("|", files);
    }

    private static string Describe(string path)
        => File.Exists(path) ? $"{File.GetLastWriteTimeUtc(path).Ticks}/{new FileInfo(path).Length}" : "missing";

    private SelfTestSandbox(string directory) => Directory = directory;

    public string Directory { get; }

    /// The real root's fingerprint as the sandbox found it.
    public string RealFingerprint { get; private init; } = "";

    /// Copies the real instance named by `--self-test-instance`, or creates and
    /// seeds a fresh instance inside the sandbox.
    public static SelfTestSandbox Create(IReadOnlyList<string> args)
    {
        string realRoot = InstanceLocation.RealRoot;
        string directory = Path.Combine(Path.GetTempPath(), "valdarex-selftest-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(directory);
        RealFingerprintAtStart = FingerprintReal();
        SelfTestSandbox sandbox = new(directory) { RealFingerprint = RealFingerprintAtStart };

        // A failure below must not leave the directory behind.
        try
        {
            InstanceRegistry registry = new(directory, InstanceBusinessName.Read);

            if (InstanceOption(args) is { } wanted)
            {
                if (InstanceRegistry.Peek(realRoot) is not { Count: > 0 } all)
                    throw new InvalidOperationException($"{InstanceSwitch} asked for a real instance but none is installed.");

                IReadOnlyList<InstanceInfo> choices = all;
                InstanceInfo instance = InstanceSelection.Choose(choices, Guid.TryParse(wanted, out Guid id) ? id : null).Item1;
                string source = Path.Combine(realRoot, instance.Folder);
                string target = Path.Combine(directory, instance.Folder);
                System.IO.Directory.CreateDirectory(target);
                CopyInstance(source, target);

                // The copy is offered as the instance that opens.
                registry.Seed([instance]);

                string? license = LicenseFileOption(args);
                if (license is not null && File.Exists(license))
                    File.Copy(license, Path.Combine(directory, instance.Folder, "license.json"), overwrite: true);

                InstanceLocation.Select(instance);
                InstanceLocation.RelocateRoot(directory);
                return sandbox;
            }

            // A fresh instance, created through the registry like any other.
            InstanceInfo local = registry.Create("Self-test");

            // Selected before the root moves to the sandbox.
            InstanceLocation.Select(local);
            InstanceLocation.RelocateRoot(directory);
            System.Threading.Tasks.Task.Run(SeedSandboxBusinessAsync).GetAwaiter().GetResult();

            // Seeding leaves pooled connections behind; they are cleared before
            // the host is built.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            // A registration file, if given, goes into the copy only.
            string? registration = LicenseFileOption(args);
            if (registration is not null && File.Exists(registration))
                File.Copy(registration, InstanceLocation.LicensePath, overwrite: true);

            return sandbox;
        }
        catch
        {
            TryDelete(directory);
            throw;
        }
    }

    private static string? InstanceOption(IReadOnlyList<string> args)
    {
        for (int i = 0; i + 1 < args.Count; i++)
            if (string.Equals(args[i], InstanceSwitch, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    /// Migrates and seeds the sandbox database, then adds brands, products and a
    /// payment account on a transfer-enabled base currency.
    private static async Task SeedSandboxBusinessAsync()
    {
        System.IO.Directory.CreateDirectory(InstanceLocation.Directory);
        DbContextOptions<ValdarexDbContext> options = new DbContextOptionsBuilder<ValdarexDbContext>().UseSqlite($"Data Source={InstanceLocation.DatabasePath};Pooling=False").Options;
        await using ValdarexDbContext db = new(options, new SessionService());

        await db.Database.MigrateAsync();
        await new DevSeedService(db, new BcryptPasswordHasher(), new LocalTokenStore(), new DeviceConfigService()).SeedAsync();

        Guid org = DevSeedService.OrgId;

        Category category = await db.Categories.FirstAsync();
        UnitOfMeasure unit = await db.UnitsOfMeasure.FirstAsync(u => u.BaseUnitId == null);
        db.Brands.AddRange(new Brand { OrganizationId = org, Name = "Self-test A" }, new Brand { OrganizationId = org, Name = "Self-test B" });
        for (int n = 1; n <= 4; n++)
            db.Products.Add(new Product
            {
                OrganizationId = org, Name = $"Self-test producto {n}", CategoryId = category.Id,
                UnitOfMeasureId = unit.Id, DisplayOrder = 10 + n,
            });

        Currency box = await db.Currencies.FirstAsync(c => c.IsBase);
        box.AllowsTransfer = true;
        db.PaymentAccounts.Add(new PaymentAccount
        {
            OrganizationId = org, Alias = "Self-test CUP", CurrencyId = box.Id, IsDefault = true,
            AccountNumber = "9204 5678 1234 5678", NotifyPhone = "5399 1234",
        });

        await db.SaveChangesAsync();
    }

    private static string? LicenseFileOption(IReadOnlyList<string> args)
    {
        for (int i = 0; i + 1 < args.Count; i++)
            if (string.Equals(args[i], LicenseFileSwitch, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    /// The database goes through SQLite's own `VACUUM INTO` rather than a file copy,
    /// because this installation writes in WAL mode and a copied `valdarex.db` would
    /// silently be missing whatever was still in its `-wal`.
    private static void CopyInstance(string source, string target)
    {
        string sourceDatabase = Path.Combine(source, "valdarex.db");
        if (File.Exists(sourceDatabase))
        {
            string targetDatabase = Path.Combine(target, "valdarex.db");
            SqliteConnectionStringBuilder builder = new() { DataSource = sourceDatabase, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using (SqliteConnection connection = new(builder.ToString()))
            {
                connection.Open();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "VACUUM INTO $target";
                command.Parameters.AddWithValue("$target", targetDatabase);
                command.ExecuteNonQuery();
            }
            ForgetHandsOnPreferences(targetDatabase);
        }

        foreach (string name in CarriedFiles)
        {
            string from = Path.Combine(source, name);
            if (File.Exists(from))
                File.Copy(from, Path.Combine(target, name), overwrite: true);
        }
    }

    public void Dispose() => TryDelete(Directory);

    private static void TryDelete(string directory)
    {
        // Pooled connections would otherwise keep handles open on the files.
        SqliteConnection.ClearAllPools();
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (System.IO.Directory.Exists(directory)) System.IO.Directory.Delete(directory, recursive: true);
                return;
            }
            catch (IOException) // retried after a short wait
            {
                Thread.Sleep(200);
            }
            catch (UnauthorizedAccessException) // same
            {
                Thread.Sleep(200);
            }
        }
    }
}
