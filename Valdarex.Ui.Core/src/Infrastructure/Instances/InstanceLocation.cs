namespace Valdarex.Ui.Core.Infrastructure.Instances;

/// <summary>
/// Where the data for the instance you are using lives.
///
/// Everything that used to be fixed under the application data folder is located through here
/// instead, so nothing else needs to know that the folder is per-instance now. The instance is
/// chosen once, before anything else opens, and does not change while the program is running.
/// </summary>
public static class InstanceLocation
{
    // One process, one user, one selection: reading a path touches no disk.
    private static readonly object Gate = new();
    private static InstanceInfo? _instance;
    private static bool _frozen;

    /// <summary>ValdarexPOS under the local application data folder.</summary>
    public static string RealRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValdarexPOS");

    // Where instances and the data before them live. Defaults to RealRoot; only changed at
    // startup (see Select and RelocateRoot). Kept separate so the log stays in RealRoot no matter
    // where the instances are kept.
    private static string _root = RealRoot;

    /// <summary>The instances registry under <see cref="RealRoot"/>, whatever root is in use.</summary>
    public static InstanceRegistry OpenRealRegistry() =>
        new(RealRoot, InstanceBusinessName.Read);

    /// <summary>
    /// Chooses the instance in use and, optionally, the directory its ValdarexPOS folder is under.
    /// Only allowed before the first path is read.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="instance"/> is null.</exception>
    /// <exception cref="InvalidOperationException">A path was already read.</exception>
    public static void Select(InstanceInfo instance, string? root = null)
    {
        ArgumentNullException.ThrowIfNull(instance);

        lock (Gate)
        {
            if (_frozen)
                throw new InvalidOperationException("InstanceLocation was already used; the instance can only be selected before the first read.");
            _instance = instance;
            if (root is not null) _root = Path.GetFullPath(root);
        }
    }

    /// <summary>
    /// Moves where program data is kept, for hosting the program somewhere other than the local
    /// application data folder. Call this once at startup, before anything reads a path; any path
    /// read beforehand is already fixed, so a call after that fails instead.
    /// </summary>
    /// <param name="root">Directory the ValdarexPOS folder is created under.</param>
    /// <exception cref="ArgumentException"><paramref name="root"/> is null or whitespace.</exception>
    /// <exception cref="InvalidOperationException">A path was already read.</exception>
    public static void RelocateRoot(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);

        lock (Gate)
        {
            // The first read already fixed where everything lives; moving the root now would send
            // later calls to two places at once.
            if (_frozen)
                throw new InvalidOperationException("InstanceLocation was already used; it can only be relocated before the first read.");
            _root = Path.GetFullPath(root);
        }
    }

    /// <summary>
    /// The instance in use, or null before one is selected. Reads do not count as selecting one.
    /// </summary>
    public static InstanceInfo? Current
    {
        get { lock (Gate) { return _instance; } }
    }

    /// <summary>
    /// Id of the instance in use, or <see cref="Guid.Empty"/> before one is selected.
    /// </summary>
    public static Guid CurrentId => Current?.Id ?? Guid.Empty;

    /// <summary>ValdarexPOS folder. Holds instances.json and the instance folders.</summary>
    public static string Root => Frozen().Root;

    /// <summary>The instances registry on this computer.</summary>
    public static InstanceRegistry Registry =>
        new(Root, InstanceBusinessName.Read);

    /// <summary>
    /// Folder the instance in use keeps its data in.
    ///
    /// Until one is selected this is a folder with no data in it, so a query run too early returns
    /// nothing instead of reading somebody else's instance.
    /// </summary>
    public static string Directory => Frozen().Directory;

    /// <summary>Empty folder used while no instance is selected.</summary>
    private static string UnselectedDirectory => Path.Combine(Path.GetTempPath(), "valdarex-no-instance-selected");

    /// <summary>Folder of the instance in use under <see cref="RealRoot"/>, whatever root is in use.</summary>
    public static string RealDirectory
    {
        get
        {
            lock (Gate)
            {
                return _instance is null ? UnselectedDirectory : Path.Combine(RealRoot, _instance.Folder);
            }
        }
    }

    /// <summary>Path of the selected instance's database file under <see cref="RealRoot"/>.</summary>
    public static string RealDatabasePath => Path.Combine(RealDirectory, "valdarex.db");

    /// <summary>Path of the selected instance's live database file.</summary>
    public static string DatabasePath => Path.Combine(Directory, "valdarex.db");

    /// <summary>Backups of the instance's database.</summary>
    public static string BackupsDirectory => Path.Combine(Directory, "backups");

    /// <summary>Logo used on printouts. Lives with its instance so two never share one.</summary>
    public static string BrandingDirectory => Path.Combine(Directory, "branding");

    /// <summary>
    /// Database finished restoring at the next start; only the startup code may swap it in.
    ///
    /// See <see cref="Valdarex.Ui.Core.Services.Backup.BackupService"/> for why the live file is
    /// never swapped while the program is running.
    /// </summary>
    public static string PendingRestorePath => Path.Combine(Directory, "restore-pending.db");

    /// <summary>Where the previous database is kept after a swap.</summary>
    public static string ReplacedByRestorePath => Path.Combine(Directory, "valdarex.replaced.db");

    /// <summary>Which station this is and which printer it prints through.</summary>
    public static string DeviceConfigPath => Path.Combine(Directory, "device.json");

    /// <summary>Where to find the server and the certificate that proves it is ours.</summary>
    public static string ServerCredentialPath => Path.Combine(Directory, "server.json");

    /// <summary>Who is signed in, so a restart does not log anyone out.</summary>
    public static string SessionPath => Path.Combine(Directory, "session.json");

    /// <summary>The stored "keep me signed in" token.</summary>
    public static string RememberedSessionPath => Path.Combine(Directory, "remembered.dat");

    /// <summary>The licence of this instance.</summary>
    public static string LicensePath => Path.Combine(Directory, "license.json");

    /// <summary>The furthest forward this device has seen the clock.</summary>
    public static string TimeAnchorPath => Path.Combine(Directory, "time_anchor.dat");

    /// <summary>The register this device keeps for the instance.</summary>
    public static string DeviceRegisterPath => Path.Combine(Directory, "device-register.json");

    /// <summary>Log folder. One log for the whole computer, with each line tagged by instance.</summary>
    public static string LogsDirectory => Path.Combine(RealRoot, "logs");

    /// <summary>
    /// Short id of the instance in use — the tag given to every log line, so lines from two
    /// instances are told apart.
    /// </summary>
    public static string LogTag => Current?.ShortId ?? "startup";

    /// <summary>Ensures the instance folder and its subfolders exist.</summary>
    public static void EnsureDirectories()
    {
        System.IO.Directory.CreateDirectory(Directory);
        System.IO.Directory.CreateDirectory(BackupsDirectory);
        System.IO.Directory.CreateDirectory(LogsDirectory);
    }

    /// <summary>
    /// Paths are read straight after this, by many callers; it records that the root and the
    /// instance were relied upon, so neither can change afterwards.
    /// </summary>
    private static (string Root, string Directory) Frozen()
    {
        lock (Gate)
        {
            _frozen = true;
            return (_root, _instance is null ? UnselectedDirectory : Path.Combine(_root, _instance.Folder));
        }
    }
}
