using Valdarex.Ui.Core.Services.Backup;

namespace Valdarex.Ui.Core.Views.Settings;

/// <summary>
/// One row of the database-backup history list.
/// </summary>
public record BackupRow(BackupFile File, string When, string Size, string Kind);
