/*
 * Creates backups on demand or as automatic ones, lists the existing files, and validates a path
 * or stages a restore from it. Both of those return a BackupValidation. CreateAutomaticIfDueAsync
 * creates an automatic backup only when one is due.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services.Backup;

/// <summary>Takes, lists, checks and stages backups of the database.</summary>
public interface IBackupService
{
    Task<BackupFile> CreateAsync(bool automatic = false, CancellationToken ct = default);

    IReadOnlyList<BackupFile> List();

    Task<BackupValidation> ValidateAsync(string path, CancellationToken ct = default);

    Task<BackupValidation> StageRestoreAsync(string path, CancellationToken ct = default);

    Task<BackupFile> CreateAutomaticIfDueAsync(CancellationToken ct = default);
}
