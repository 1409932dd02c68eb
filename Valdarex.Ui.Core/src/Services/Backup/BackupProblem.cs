namespace Valdarex.Ui.Core.Services.Backup;

/// <summary>
/// Why a file cannot be restored from.
/// </summary>
public enum BackupProblem
{
    /// <summary>Nothing is wrong with the file.</summary>
    None,

    /// <summary>The path does not name an existing file.</summary>
    FileMissing,

    /// <summary>The file exists but could not be read.</summary>
    NotReadable,

    /// <summary>Readable, but not a backup of this app.</summary>
    NotAValdarexDatabase,

    /// <summary>A backup taken by software newer than this one.</summary>
    FromNewerVersion,
}
