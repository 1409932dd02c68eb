namespace Valdarex.Ui.Core.Services.Backup;

/// <summary>
/// Absolute paths used by backup and restore. Kept in one place so that every
/// feature reads the same locations.
/// </summary>
/// <param name="BackupsDirectory">Where finished backups are written.</param>
/// <param name="PendingRestorePath">A staged backup waiting to be applied at next startup.</param>
public record BackupPaths(string BackupsDirectory, string PendingRestorePath);

/// <summary>One backup file on disk.</summary>
public record BackupFile(string Path, DateTime CreatedAt, long SizeBytes, bool IsAutomatic);

/// <summary>Outcome of checking a backup before it may be restored.</summary>
public record BackupValidation(BackupProblem Problem, string? Detail = null)
{
    public static BackupValidation Ok { get; } = new(BackupProblem.None);

    public bool IsValid => Problem == BackupProblem.None;
}

public enum BackupProblem
{
    None,

    /// <summary>The chosen file does not exist.</summary>
    FileMissing,

    /// <summary>It opens but it is not one of this application's databases.</summary>
    NotAValdarexDatabase,

    /// <summary>It was made by a newer release and holds migrations this build cannot run.</summary>
    FromNewerVersion,

    /// <summary>SQLite could not read it at all (truncated, corrupt, or not SQLite).</summary>
    NotReadable,
}
