using System.Text.Json;

namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// The list of instances on this computer, persisted as JSON next to them.
///
/// One per ValdarexPOS folder, and every method takes a machine-wide lock around its read and
/// write: starting the program and restoring a backup are both allowed to run while another
/// instance is open, so two of them may arrive here together.
/// </summary>
public sealed class InstanceRegistry
{
    /// <summary>Name of the registry file inside the ValdarexPOS folder.</summary>
    public const string FileName = "instances.json";

    /// <summary>Folder under the ValdarexPOS folder that holds the instance folders.</summary>
    public const string InstancesFolder = "instances";

    /// <summary>
    /// Name given to an installation that holds data but was never named — chosen so the person
    /// already using it lands straight back in their own data.
    /// </summary>
    public const string FallbackName = "Mi negocio";

    /// <summary>Files version 1 kept directly in the ValdarexPOS folder.</summary>
    internal static readonly string[] LegacyFiles =
    {
        "valdarex.db", "valdarex.db-wal", "valdarex.db-shm", "device.json", "server.json",
        "session.json", "license.json", "time_anchor.dat", "device-register.json",
        "restore-pending.db", "valdarex.replaced.db",
    };

    /// <summary>Folders version 1 kept directly in the ValdarexPOS folder.</summary>
    internal static readonly string[] LegacyFolders = { "backups", "branding" };

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _root;
    private readonly string _mutexName;
    private readonly Func<string, string?> _readBusinessName;
    private readonly TimeProvider _time;

    /// <param name="root">ValdarexPOS folder. Created on first use.</param>
    /// <param name="readBusinessName">
    /// Reads the organization's name out of an existing database. Falls back to
    /// <see cref="FallbackName"/> when it is absent or fails.
    /// </param>
    /// <param name="time">Injectable clock.</param>
    public InstanceRegistry(string root, Func<string, string?>? readBusinessName = null, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
        _readBusinessName = readBusinessName ?? (_ => null);
        _time = time ?? TimeProvider.System;

        // Mutex names may not contain '\'; a hash of the canonical path is both safe and,
        // unlike the raw path, the same for every caller.
        var digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(_root.ToLowerInvariant()))[..6];
        _mutexName = @"Local\ValdarexPOS-registry-" + Convert.ToHexString(digest);
    }

    /// <summary>The ValdarexPOS folder this registry works in.</summary>
    public string Root => _root;

    /// <summary>The registry file itself.</summary>
    public string RegistryPath => Path.Combine(_root, FileName);

    /// <summary>Full path of the folder an instance keeps its data in.</summary>
    public string FolderPath(InstanceInfo instance) => Path.Combine(_root, instance.Folder);

    /// <summary>
    /// All instances, oldest first, creating the first one — and moving any version-1 data into
    /// it — the first time there are none.
    /// </summary>
    /// <exception cref="InstanceMigrationException">The move failed; nothing has been changed.</exception>
    public IReadOnlyList<InstanceInfo> Load() => WithLock(LoadOrCreate);

    /// <summary>
    /// The instances recorded under <paramref name="root"/>, read without taking the lock or
    /// writing anything. <c>null</c> when there is no registry file.
    /// </summary>
    public static IReadOnlyList<InstanceInfo>? Peek(string root)
    {
        var path = Path.Combine(root, FileName);
        if (!File.Exists(path)) return null;
        // Same deserialisation as Load, minus its lock and its migration.
        return JsonSerializer.Deserialize<List<InstanceInfo>>(File.ReadAllText(path), (JsonSerializerOptions?)null);
    }

    /// <summary>
    /// Records <paramref name="instances"/> here as the registry — unless this folder already has
    /// one, which takes precedence.
    /// </summary>
    public void Seed(IReadOnlyList<InstanceInfo> instances) => WithLock(() =>
    {
        if (!File.Exists(RegistryPath)) Save(instances);
        return 0;
    });

    /// <summary>True when the folder holds data only a version-1 installation could have written.</summary>
    public static bool HasLegacyData(string root) =>
        LegacyFiles.Any(f => File.Exists(Path.Combine(root, f)))
        || LegacyFolders.Any(f => Directory.Exists(Path.Combine(root, f)));

    /// <summary>The instance with this id, or null.</summary>
    public InstanceInfo? Find(Guid id) => Load().FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Makes a new instance with the given name — its folder and a registry entry — and leaves
    /// the live database untouched. Pick it and the first person to sign in creates its data,
    /// exactly as a fresh installation does.
    /// </summary>
    public InstanceInfo Create(string name)
    {
        name = name?.Trim() ?? string.Empty;
        if (name.Length == 0) throw new ArgumentException("An instance needs a name.", nameof(name));

        return WithLock(() =>
        {
            var instances = LoadOrCreate();
            EnsureUnique(instances, name, except: null);

            var instance = NewInstance(name);
            Directory.CreateDirectory(FolderPath(instance));
            Save([.. instances, instance]);
            return instance;
        });
    }

    /// <summary>Changes an instance's display name. The id and the folder stay as they are.</summary>
    public void Rename(Guid id, string name)
    {
        name = name?.Trim() ?? string.Empty;
        if (name.Length == 0) throw new ArgumentException("An instance needs a name.", nameof(name));

        WithLock(() =>
        {
            var instances = LoadOrCreate().ToList();
            var index = instances.FindIndex(i => i.Id == id);
            if (index < 0) throw new KeyNotFoundException($"No instance {id}.");

            EnsureUnique(instances, name, except: id);
            instances[index] = instances[index] with { Name = name };
            Save(instances);
            return 0;
        });
    }

    /// <summary>Records that an instance was opened just now, so the next start goes back to it.</summary>
    public void Touch(Guid id) => WithLock(() =>
    {
        var instances = LoadOrCreate().ToList();
        var index = instances.FindIndex(i => i.Id == id);
        if (index >= 0)
        {
            instances[index] = instances[index] with { LastUsedAt = _time.GetUtcNow() };
            Save(instances);
        }
        return 0;
    });

    /// <summary>
    /// True when another instance already has this name. Case-insensitive: two that differ only
    /// in case would be impossible to tell apart on the selection screen.
    /// </summary>
    public bool NameIsTaken(string name, Guid? except = null) =>
        Load().Any(i => i.Id != except && string.Equals(i.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static void EnsureUnique(IEnumerable<InstanceInfo> all, string name, Guid? except)
    {
        if (all.Any(i => i.Id != except && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"There is already an instance named \"{name}\".");
    }

    /// <summary>A new instance in memory only: nothing is saved or created on disk here.</summary>
    private InstanceInfo NewInstance(string name)
    {
        var now = _time.GetUtcNow();
        var id = Guid.NewGuid();
        return new InstanceInfo(id, name, Path.Combine(InstancesFolder, id.ToString("N")), now, now);
    }

    private List<InstanceInfo> LoadOrCreate()
    {
        if (File.Exists(RegistryPath))
        {
            var loaded = JsonSerializer.Deserialize<List<InstanceInfo>>(File.ReadAllText(RegistryPath), (JsonSerializerOptions?)null);
            if (loaded is { Count: > 0 }) return loaded;
        }

        Directory.CreateDirectory(_root);

        var hasLegacyData = HasLegacyData(_root);
        var firstName = "";
        if (hasLegacyData)
        {
            string? name = null;
            try { name = _readBusinessName(Path.Combine(_root, "valdarex.db")); }
            catch { /* an unreadable database is of no use for a name */ }
            firstName = string.IsNullOrWhiteSpace(name) ? FallbackName : name.Trim();
        }

        var first = NewInstance(firstName);
        Directory.CreateDirectory(FolderPath(first));

        // Same volume, so each move is a rename and a crash cannot leave a file half-written.
        if (hasLegacyData) MoveLegacyInto(FolderPath(first));

        var instances = new List<InstanceInfo> { first };
        Save(instances);
        return instances;
    }

    /// <summary>
    /// Moves the databases, settings and backups of version 1 into the instance's folder.
    ///
    /// Only what this build reads at that folder, so nothing else is touched; if any move fails
    /// the ones already made are put back, leaving the folder as it was and the instance empty.
    /// </summary>
    private void MoveLegacyInto(string target)
    {
        var moved = new List<(string From, string To, bool IsFolder)>();
        try
        {
            foreach (var file in LegacyFiles)
            {
                var source = Path.Combine(_root, file);
                if (!File.Exists(source)) continue;

                var destination = Path.Combine(target, file);
                File.Move(source, destination);
                moved.Add((source, destination, false));
            }
            foreach (var folder in LegacyFolders)
            {
                var source = Path.Combine(_root, folder);
                if (!Directory.Exists(source)) continue;

                var destination = Path.Combine(target, folder);
                Directory.Move(source, destination);
                moved.Add((source, destination, true));
            }
        }
        catch (Exception ex)
        {
            var stuck = new List<string>();
            foreach (var (from, to, isFolder) in moved.AsEnumerable().Reverse())
            {
                try
                {
                    if (isFolder) Directory.Move(to, from);
                    else File.Move(to, from);
                }
                catch { stuck.Add(to); }
            }

            if (stuck.Count == 0)
            {
                try { Directory.Delete(target, true); } catch { /* left only if it still has our files */ }
            }

            throw new InstanceMigrationException(
                "The data in the ValdarexPOS folder could not be moved into its instance folder"
                + (stuck.Count == 0 ? "; nothing was changed."
                    : $"; these items stayed in {target}: {string.Join(", ", stuck)}.") + " " + ex.Message, ex);
        }
    }

    private void Save(IReadOnlyList<InstanceInfo> instances)
    {
        Directory.CreateDirectory(_root);

        var temp = RegistryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(instances, Json));
        File.Move(temp, RegistryPath, overwrite: true);
    }

    private T WithLock<T>(Func<T> action)
    {
        using var mutex = new Mutex(initiallyOwned: false, _mutexName);
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { /* the last holder died mid-write; entries are rewritten whole */ }

        try { return action(); }
        finally { mutex.ReleaseMutex(); }
    }
}
