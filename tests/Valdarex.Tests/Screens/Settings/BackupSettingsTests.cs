/*
 * Exercises the respaldo tab's backup commands: making a manual backup, restoring one, refusing a
 * file that is not a database of the program, honouring a declined confirmation, and withholding
 * both actions from a session without the backup permission. A restore that goes ahead leaves a
 * file at BackupPaths.PendingRestorePath and closes the headless terminal; the tests read those
 * two outcomes. Confirmation answers come from the lines queued with Types.
 */
using Valdarex.HeadlessShell;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Views.Settings;
using Xunit;

namespace Valdarex.Tests.Screens.Settings;

/// <summary>Backups on the settings screen's respaldo tab.</summary>
public sealed class BackupSettingsTests : IAsyncLifetime
{
    private readonly SettingsScreensHost _host = new();

    public async Task InitializeAsync() => await _host.InstallAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task A_backup_made_on_the_tab_is_listed_and_restoring_it_stages_it_and_closes_the_program()
    {
        var first = await _host.OpenAsync();
        await first.CreateBackupCommand.ExecuteAsync(null);
        Assert.Equal("Str_Backup_Created", first.BackupStatus);
        var screen = await _host.OpenAsync();
        // A freshly opened screen lists nothing until the respaldo tab is chosen, so the backup
        // list is filled by the tab switch.
        Assert.Empty(screen.Backups);

        screen.SetTabCommand.Execute("respaldo");

        var row = Assert.Single(screen.Backups);
        Assert.Equal("Str_Backup_Manual", row.Kind);
        // y answers the restore confirmation.
        _host.Types("y");
        await screen.RestoreBackupCommand.ExecuteAsync(row);
        // The restore is only staged at the pending path, and the program closes so that the
        // staged file can be taken up.
        Assert.True(File.Exists(_host.Backups.PendingRestorePath));
        Assert.True(_host.Get<HeadlessTerminal>().Closed);
    }

    [Fact]
    public async Task A_file_that_is_no_database_of_the_program_is_refused_with_its_reason()
    {
        var screen = await _host.OpenAsync();
        var other = Path.Combine(Path.GetTempPath(), $"other-{Guid.NewGuid():N}.db");
        await File.WriteAllTextAsync(other, "not a database");
        _host.Types("y");

        // The row points straight at the text file, so the refusal comes from checking the file's
        // content, not from the listing.
        await screen.RestoreBackupCommand.ExecuteAsync(
            new BackupRow(new BackupFile(other, DateTime.Now, 14, false), "hoy", "1 KB", "Str_Backup_Manual"));

        File.Delete(other);
        // The refusal is written to the terminal as the title in brackets followed by the reason.
        Assert.Contains("[Str_Backup_RejectedTitle] Str_Backup_Rejected_Unreadable", _host.Shown.ToString());
        Assert.False(File.Exists(_host.Backups.PendingRestorePath));
        Assert.False(_host.Get<HeadlessTerminal>().Closed);
    }

    [Fact]
    public async Task Declining_the_confirmation_stages_nothing()
    {
        var screen = await _host.OpenAsync();
        await screen.CreateBackupCommand.ExecuteAsync(null);
        // n declines the confirmation, so neither a staged file nor a closed terminal may follow.
        _host.Types("n");

        await screen.RestoreBackupCommand.ExecuteAsync(screen.Backups[0]);

        Assert.False(File.Exists(_host.Backups.PendingRestorePath));
        Assert.False(_host.Get<HeadlessTerminal>().Closed);
    }

    [Fact]
    public async Task Without_backup_manage_nothing_is_made_or_restored()
    {
        var owner = await _host.OpenAsync();
        await owner.CreateBackupCommand.ExecuteAsync(null);
        var session = _host.Session;
        // The session keeps the same user but only settings.manage, which drops the backup
        // permission; the tokens are left empty.
        session.SetSession(session.UserId, session.OrganizationId, session.DeviceId, session.UserName,
            session.UserEmail, ["settings.manage"], string.Empty, string.Empty);
        var screen = await _host.OpenAsync();
        _host.Types("y");

        await screen.CreateBackupCommand.ExecuteAsync(null);
        await screen.RestoreBackupCommand.ExecuteAsync(owner.Backups[0]);

        // The create command is disabled, and the single file in the directory is the owner's
        // earlier backup, so neither call made or staged anything.
        Assert.False(screen.CreateBackupCommand.CanExecute(null));
        Assert.Single(Directory.GetFiles(_host.Backups.BackupsDirectory));
        Assert.False(File.Exists(_host.Backups.PendingRestorePath));
    }
}
