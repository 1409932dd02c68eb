/*
 * Backs the settings screen. Sync status events arrive off the UI thread and are marshalled
 * through the dispatcher before they update the sync card, and verification results become one
 * summary line plus a list of detail lines. Cost-sheet fields are checked field by field before
 * the combined overhead is compared with the activity's cap. Backup actions list, create and stage
 * restores, and a staged restore ends by shutting the application down. The ticket printer list is
 * rebuilt from installed printers and the saved preference while `_loadingTicketPrinter` is
 * raised, and the selection is assigned last.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.CostSheets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>Parses a localized percent field.</summary>
    private static decimal? ParsePercent(string text) =>
        Formatting.DecimalInput.TryParse(text, out var value) ? value : null;

    /// <summary>
    /// Null when the field is blank or holds a number from 0 to max; otherwise the localized range
    /// message naming the field (label is a resource key).
    /// </summary>
    private string? CheckCostSheetInput(string label, string text, decimal max)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var culture = CultureInfo.CurrentCulture;
        return Formatting.DecimalInput.TryParse(text, out var value) && value >= 0m && value <= max
            ? null
            : string.Format(culture, loc.Get("Str_Settings_CostSheet_ErrorRange"), loc.Get(label), max.ToString("0.##", culture));
    }

    // Raised off the UI thread: everything the card binds to is updated
    // through the dispatcher.
    private void OnSyncStatusChanged(SyncStatus status)
    {
        // Every property change happens inside this callback, so bindings are only touched on the
        // dispatcher's thread.
        ui.InvokeAsync(() =>
        {
            IsSyncing = status == SyncStatus.Syncing;

            // Any status not listed keeps the current text, so an unhandled value never blanks the
            // label.
            SyncStatusText = status switch
            {
                SyncStatus.Syncing => loc.Get("Str_Sync_Syncing"),
                SyncStatus.Synced => loc.Get("Str_Sync_Synced"),
                SyncStatus.Error => loc.Get("Str_Sync_Error"),

                // A blocked/mismatched device has no running synchronizer, so
                // without these the card would keep the idle label indefinitely
                // — the very state where the account owner needs to act.
                SyncStatus.LicenseBlocked => loc.Get("Str_Sync_LicenseBlocked"),
                SyncStatus.DeviceBlocked => loc.Get("Str_Sync_DeviceBlocked"),
                SyncStatus.ProtocolMismatch => loc.Get("Str_Sync_ProtocolMismatch"),
                _ => SyncStatusText
            };

            // The time is stamped only on a successful sync, from `LocalDay.Now`. Errors and
            // blocks leave the previous time visible.
            if (status == SyncStatus.Synced)
                LastSyncText = LocalDay.Now.ToString("HH:mm", CultureInfo.CurrentCulture);

            RefreshProtocolNotice();
            // Sync state changes can enable or disable the update search, so the command
            // re-evaluates on every status.
            SearchUpdateCommand.NotifyCanExecuteChanged();

            // Confirming the device (or learning that it isn't) is what changes
            // what this card can say — and it happens *after* the sync above.
            if (status is SyncStatus.Synced or SyncStatus.ProtocolMismatch)
                _ = RefreshServerInfoAsync();
        });
    }

    /// <summary>
    /// Validates the cost-sheet composition before anything is written: every
    /// filled-in field must be within its limit, and the combined overhead
    /// cannot exceed the cap of the sheet's activity.
    /// Returns the user-facing reason, or null when the values are accepted.
    /// </summary>
    internal string? ValidateCostSheetValues()
    {
        var culture = CultureInfo.CurrentCulture;

        // The `??` chain stops at the first field that returns a message, so only one problem is
        // reported at a time, in this order. Percent fields are limited to 100 and the two
        // overhead caps to 1000.
        var blankError =
            CheckCostSheetInput("Str_Settings_CostSheet_VacationPercent", CostSheetVacationPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_ProductionOverhead", CostSheetProductionOverheadPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_AdminOverhead", CostSheetAdminOverheadPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_DistributionOverhead", CostSheetDistributionOverheadPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_SalaryShare", CostSheetOverheadSalarySharePercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_PayrollTax", CostSheetPayrollTaxPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_SalesTax", CostSheetSalesTaxPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_MaxProfit", CostSheetMaxProfitPercentInput, new decimal(100))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_MaxOverheadProduction", CostSheetMaxOverheadProductionInput, new decimal(1000))
            ?? CheckCostSheetInput("Str_Settings_CostSheet_MaxOverheadServices", CostSheetMaxOverheadServicesInput, new decimal(1000));

        if (blankError is not null)
            return blankError;

        // Only production, admin and distribution overhead make up the total. A value that fails
        // to parse counts as 0 here.
        var overhead =
            (ParsePercent(CostSheetProductionOverheadPercentInput) ?? 0m)
            + (ParsePercent(CostSheetAdminOverheadPercentInput) ?? 0m)
            + (ParsePercent(CostSheetDistributionOverheadPercentInput) ?? 0m);

        // Any activity other than Services is checked against the production cap.
        var isService = CostSheetDefaults.ParseActivity(CostSheetActivity)
            == Valdarex.Recipes.Enums.CostSheetActivity.Services;
        // If the chosen cap doesn't parse, the fallback is 100 for services and 150 otherwise.
        // Example: production 60 + admin 50 + distribution 45 = 155 against a production cap of
        // 150, so the error reads with "155" and "150". At exactly 150 the values pass, because
        // the test is strictly greater than.
        var cap = ParsePercent(isService
            ? CostSheetMaxOverheadServicesInput
            : CostSheetMaxOverheadProductionInput)
            ?? (isService ? 100m : 150m);

        return overhead > cap
            ? string.Format(culture, loc.Get("Str_Settings_CostSheet_ErrorOverheadAboveCap"),
                overhead.ToString("0.####", culture), cap.ToString("0.##", culture))
            : null;
    }

    /// <summary>
    /// Verifying needs the manage permission and a verifier, and it can't start again while a check
    /// is already running.
    /// </summary>
    public bool CanVerifyNow => HasSettingsManage
        && syncVerifier is not null
        && !IsVerifying;

    public bool HasVerifyResult => VerifyResult.Length > 0;

    public bool HasVerifyDetails => VerifyDetails.Count > 0;

    [RelayCommand(CanExecute = nameof(CanVerifyNow))]
    private async Task VerifyWithServer()
    {
        if (syncVerifier is null)
            return;

        // The working message and empty details are set before the await, so stale results from an
        // earlier check are never shown next to the new one.
        IsVerifying = true;
        VerifyResult = loc.Get("Str_Settings_Server_Verify_Working");
        VerifyDetails = Array.Empty<string>();

        try
        {
            var result = await syncVerifier.VerifyAsync();
            VerifyResult = DescribeVerification(result);
            VerifyDetails = DescribeDetails(result);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation is shown as an unreachable server. Cancellation
            // passes through to the caller.
            VerifyResult = loc.Get(ServerErrorKeys.For(ServerError.Unreachable));
        }
        finally
        {
            // Resetting in `finally` keeps the flag from sticking on after a failure.
            IsVerifying = false;
        }
    }

    private string DescribeVerification(SyncVerifyResult result)
    {
        // The check time comes from the result and is converted to local time, not read from the
        // clock now.
        var checkedAt = LocalDay.ToLocal(result.CheckedAtUtc)
            .ToString("HH:mm", CultureInfo.CurrentCulture);

        // A Blocked outcome without a specific error falls through to the unreachable message.
        return result.Outcome switch
        {
            SyncVerifyOutcome.Matches => string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Settings_Server_Verify_Match"),
                checkedAt),
            SyncVerifyOutcome.Differs => string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Settings_Server_Verify_Differs"),
                checkedAt),
            SyncVerifyOutcome.Inconclusive => loc.Get("Str_Settings_Server_Verify_Inconclusive"),
            SyncVerifyOutcome.Blocked when result.Blocked is { } blocked => loc.Get(ServerErrorKeys.For(blocked)),
            _ => loc.Get(ServerErrorKeys.For(ServerError.Unreachable))
        };
    }

    private List<string> DescribeDetails(SyncVerifyResult result)
    {
        // Lines are added in a fixed order: pending events, server ahead, rejections, per-table
        // differences, then the closing note.
        var details = new List<string>();

        if (result.PendingEvents > 0)
            details.Add(string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Settings_Server_Verify_Pending"),
                result.PendingEvents));

        // The server holds changes this device has not pulled yet.
        if (result.ServerHasUnpulled)
            details.Add(loc.Get("Str_Settings_Server_Verify_ServerAhead"));

        // A null rejection list is treated as empty.
        foreach (var entity in result.Rejections ?? [])
            details.Add(string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Settings_Server_Verify_Rejected"),
                entity));

        foreach (var difference in result.Differences)
        {
            // Each table contributes one summary line with local and server counts, followed by
            // one line per differing row.
            var table = TableLabel(difference.EntityType);
            // Each changed row lists at most four differing columns, joined with "; ", to keep the
            // line readable.
            var summary = string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Settings_Server_Verify_Row"),
                table,
                difference.LocalCount,
                difference.ServerCount);

            // Equal counts alone would read as agreement, so say that the
            // content differs.
            details.Add(difference.SameCountDifferentContent
                ? $"{summary} {loc.Get("Str_Settings_Server_Verify_SameCount")}"
                : summary);

            // List the differing rows themselves, not only the counts.
            foreach (var row in difference.Rows)
                details.Add(row.Kind switch
                {
                    SyncRowDifferenceKind.OnlyHere => string.Format(
                        CultureInfo.CurrentCulture,
                        loc.Get("Str_Settings_Server_Verify_RowOnlyHere"),
                        row.Key),
                    SyncRowDifferenceKind.OnlyServer => string.Format(
                        CultureInfo.CurrentCulture,
                        loc.Get("Str_Settings_Server_Verify_RowOnlyServer"),
                        row.Key),
                    _ => string.Format(
                        CultureInfo.CurrentCulture,
                        loc.Get("Str_Settings_Server_Verify_RowContent"),
                        row.Key,
                        string.Join("; ", row.Columns
                            .Take(4)
                            .Select(c => string.Format(
                                CultureInfo.CurrentCulture,
                                loc.Get("Str_Settings_Server_Verify_Column"),
                                c.Column, c.Local, c.Server))))
                });
        }

        // The check only compares; say so, so nobody assumes it repaired anything.
        if (result.Differences.Count > 0 || result.Outcome == SyncVerifyOutcome.Inconclusive)
            details.Add(loc.Get("Str_Settings_Server_Verify_NothingChanged"));

        // An empty list means nothing beyond the summary line is shown.
        return details;
    }

    /// <summary>Localized table name, or the entity type split at case changes when no translation exists.</summary>
    private string TableLabel(string entityType)
    {
        // A lookup that comes back as the key itself, or blank, counts as untranslated. The regex
        // then puts a space between a lowercase letter and the uppercase letter after it, so
        // "CostSheetItem" becomes "Cost Sheet Item".
        var key = "Str_Sync_Table_" + entityType;
        var localized = loc.Get(key);
        return localized != key && !string.IsNullOrWhiteSpace(localized)
            ? localized
            : System.Text.RegularExpressions.Regex.Replace(entityType, "(?<=[a-z])(?=[A-Z])", " ");
    }

    /// <summary>
    /// Forcing a sync needs the manage permission. Status updates come back through the sync status
    /// handler.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSettingsManage))]
    private async Task ForceSync() => await syncService.SyncNowAsync();

    [RelayCommand]
    private async Task ChangePassword()
    {
        // The previous error and status are cleared first, so a new attempt never shows the last
        // one's message.
        HasPasswordError = false;
        PasswordStatusMessage = string.Empty;

        // The changer does all the checking and returns an outcome. Any outcome other than Changed
        // is mapped to a localized error key.
        var outcome = await new PasswordChanger(userRepo, passwordHasher, session, sessionRevoker)
            .ChangeAsync(CurrentPassword, NewPassword, ConfirmPassword);
        if (outcome != PasswordChangeOutcome.Changed)
        {
            ShowPasswordError(PasswordChanger.ErrorKey(outcome));
            return;
        }

        // The three password fields are cleared only on success, so after a failure the user can
        // correct what they typed.
        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        PasswordStatusMessage = loc.Get("Str_Settings_PasswordChanged");
    }

    private void ShowPasswordError(string key)
    {
        PasswordErrorMessage = loc.Get(key);
        HasPasswordError = true;
    }

    // ── Backup and restore ───────────────────────────────────────────

    public ObservableCollection<BackupRow> Backups { get; } = new();

    /// <summary>
    /// The message shows the instance's backups directory, formatted into a localized template.
    /// </summary>
    public string BackupsLocation =>
        string.Format(
            CultureInfo.CurrentCulture,
            loc.Get("Str_Backup_Location"),
            InstanceLocation.BackupsDirectory);

    /// <summary>
    /// The list is rebuilt from scratch on every call, so it reflects exactly what the backup
    /// service returns now.
    /// </summary>
    private void LoadBackups()
    {
        Backups.Clear();
        foreach (var file in backups.List())
            Backups.Add(ToRow(file));
    }

    /// <summary>
    /// The date uses a fixed day/month/year pattern, while size and kind text follow the current
    /// culture and localizer.
    /// </summary>
    private BackupRow ToRow(BackupFile file) => new(
        file,
        file.CreatedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
        FormatSize(file.SizeBytes),
        loc.Get(file.IsAutomatic ? "Str_Backup_Automatic" : "Str_Backup_Manual"));

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, otherwise in MB with one decimal. Examples:
    /// 512,000 bytes gives "500 KB", 5,242,880 gives "5.0 MB", and 1,048,575 rounds to "1,024 KB".
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024
            ? $"{bytes / 1024.0:N0} KB"
            : $"{bytes / 1024.0 / 1024.0:N1} MB";

    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task CreateBackup()
    {
        // The permission is checked again inside the body, not only through CanExecute, so a
        // direct call can't bypass it.
        if (HasBackupManage is false)
            return;

        try
        {
            var file = await backups.CreateAsync(automatic: false);
            // The list is reloaded only after a successful create. On failure it stays as it was
            // and the exception message is shown.
            LoadBackups();
            BackupStatus = string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Backup_Created"),
                Path.GetFileName(file.Path));
        }
        catch (Exception ex)
        {
            BackupStatus = string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Backup_Failed"),
                ex.Message);
        }
    }

    /// <summary>
    /// The row's display date is used as the label in the confirmation text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task RestoreBackup(BackupRow row) => await RestoreFromAsync(row.File.Path, row.When);

    /// <summary>
    /// Writes a diagnostics file to a location the user picks.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task ExportDiagnostics()
    {
        if (HasBackupManage is false)
            return;

        // A cancelled dialog returns null, and then nothing is written and the status is left
        // alone.
        var path = await filePicker.PickFileToSaveAsync(
            loc.Get("Str_Diagnostics_FileFilter"),
            diagnostics.SuggestedFileName);

        if (path is null)
            return;

        try
        {
            // The status reports the chosen path on success, or the exception message on failure.
            await diagnostics.ExportAsync(path);
            DiagnosticsStatus = string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Diagnostics_Exported"),
                path);
        }
        catch (Exception ex)
        {
            DiagnosticsStatus = string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Diagnostics_Failed"),
                ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasBackupManage))]
    private async Task RestoreFromFile()
    {
        if (HasBackupManage is false)
            return;

        // The picker opens in the backups directory, and the file name becomes the confirmation
        // label.
        var path = await filePicker.PickFileToOpenAsync(
            loc.Get("Str_Backup_FileFilter"),
            InstanceLocation.BackupsDirectory);

        if (path is null)
            return;

        await RestoreFromAsync(path, Path.GetFileName(path));
    }

    private async Task RestoreFromAsync(string path, string label)
    {
        // Two surfaces, the same rule: a caller that reaches the command without
        // passing the restrictive button must not be able to stage a restore.
        if (HasBackupManage is false)
            return;

        // The destructive confirmation comes before anything is staged. Declining leaves
        // everything untouched.
        var confirmed = await dialogs.ConfirmAsync(
            loc.Get("Str_Backup_ConfirmTitle"),
            string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Backup_ConfirmMessage"), label),
            loc.Get("Str_Backup_ConfirmAction"),
            destructive: true);

        if (confirmed is false)
            return;

        // Staging validates the file first. A rejected file only shows the reason and doesn't shut
        // down.
        var validation = await backups.StageRestoreAsync(path);
        if (validation.IsValid is false)
        {
            await dialogs.AlertAsync(
                loc.Get("Str_Backup_RejectedTitle"),
                DescribeProblem(validation),
                loc.Get("Str_Common_Close"));
            return;
        }

        await dialogs.AlertAsync(
            loc.Get("Str_Backup_StagedTitle"),
            loc.Get("Str_Backup_StagedMessage"),
            loc.Get("Str_Common_Close"));

        // Shutdown runs only after a valid staging and once the user has dismissed the staged
        // alert.
        applicationHost.Shutdown();
    }

    private string DescribeProblem(BackupValidation validation)
    {
        // A newer-version problem puts the validation detail into the message. Any problem not
        // listed here is reported as unreadable.
        return validation.Problem switch
        {
            BackupProblem.NotAValdarexDatabase => loc.Get("Str_Backup_Rejected_NotValdarex"),
            BackupProblem.FromNewerVersion => string.Format(
                CultureInfo.CurrentCulture,
                loc.Get("Str_Backup_Rejected_Newer"),
                validation.Detail),
            BackupProblem.FileMissing => loc.Get("Str_Backup_Rejected_Missing"),
            _ => loc.Get("Str_Backup_Rejected_Unreadable")
        };
    }

    // ── Ticket printer ───────────────────────────────────────────────

    /// <summary>
    /// Printers cannot be listed off Windows, so the card stays away from
    /// there instead of offering a menu with nothing in it.
    /// </summary>
    public bool TicketPrinterSupported => ticketPrinter is { IsSupported: true } && ticketPrinterSetting is not null;

    /// <summary>
    /// The empty value stands for "no printer", so any non-empty selection counts as a chosen
    /// printer.
    /// </summary>
    public bool HasTicketPrinter => SelectedTicketPrinter.Length > 0;

    /// <summary>The card is only interesting while the user is on Devices.</summary>
    public bool ShowTicketPrinterCard => IsDispositivosTab && TicketPrinterSupported;

    /// <summary>
    /// Printers installed on this machine plus an explicit "no printer" entry,
    /// which is what clears the preference. A printer saved earlier but no
    /// longer installed is still listed, because hiding it would silently
    /// discard a choice the user made and may use again.
    /// </summary>
    public ObservableCollection<TicketPrinterOption> TicketPrinters { get; } = new();

    /// <summary>
    /// The option is matched by value, so the empty selection resolves to the "none" entry added
    /// first during load.
    /// </summary>
    public TicketPrinterOption? SelectedTicketPrinterOption =>
        TicketPrinters.FirstOrDefault(o => o.Value == SelectedTicketPrinter);

    /// <summary>
    /// Completes once any selection made while the list loads has been
    /// persisted. Awaiting the handler that raised the change would deadlock
    /// the ComboBox, which waits for its handlers before writing the binding
    /// back.
    /// </summary>
    public Task TicketPrinterSaved { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Saves the chosen printer, except while the list is being loaded. The save is kept in
    /// TicketPrinterSaved rather than awaited.
    /// </summary>
    partial void OnSelectedTicketPrinterChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedTicketPrinterOption));
        OnPropertyChanged(nameof(HasTicketPrinter));
        if (_loadingTicketPrinter || ticketPrinterSetting is null)
            return;

        TicketPrinterStatus = string.Empty;
        TicketPrinterSaved = ticketPrinterSetting.SaveAsync(value);
    }

    /// <summary>
    /// The list order is: the "none" entry, the installed printers, then the saved printer if it
    /// isn't installed. The selection is assigned last, so its option already exists when the
    /// binding looks for it. For example, if "P1" is saved but not installed, it is appended with
    /// the missing-printer label and stays selected.
    /// </summary>
    private async Task LoadTicketPrinterAsync()
    {
        if (TicketPrinterSupported is false)
            return;

        // The flag covers the whole rebuild and is cleared in `finally`, even if reading the
        // setting or listing printers throws.
        _loadingTicketPrinter = true;
        try
        {
            // Both dependencies are non-null here, because `TicketPrinterSupported` has already
            // checked them.
            var saved = await ticketPrinterSetting!.GetAsync();
            var installed = ticketPrinter!.InstalledPrinters();

            TicketPrinters.Clear();
            TicketPrinters.Add(new TicketPrinterOption(string.Empty, loc.Get("Str_Settings_TicketPrinterNone")));
            foreach (var name in installed)
                TicketPrinters.Add(new TicketPrinterOption(name, name));

            if (saved is not null && TicketPrinters.All(o => o.Value != saved))
                TicketPrinters.Add(new TicketPrinterOption(saved,
                    string.Format(loc.Get("Str_Settings_TicketPrinterMissing"), saved)));

            // With no saved preference, the "none" entry is selected.
            SelectedTicketPrinter = saved ?? string.Empty;
        }
        finally
        {
            _loadingTicketPrinter = false;
        }
    }

    [RelayCommand]
    private async Task TestTicketPrinter()
    {
        if (TicketPrinterSupported is false)
            return;

        // If normalizing gives null, the status is cleared and nothing is printed.
        var name = TicketPrinterSetting.Normalize(SelectedTicketPrinter);
        if (name is null)
        {
            TicketPrinterStatus = string.Empty;
            return;
        }

        try
        {
            // The test page has a heading, one line of text and the printer name, so the printout
            // shows which printer received it.
            var model = new PrintDocumentModel(new PrintBlock[]
            {
                new PrintHeading(loc.Get("Str_Settings_TicketPrinterTestTitle")),
                new PrintParagraph(loc.Get("Str_Settings_TicketPrinterTestLine")),
                new PrintKeyValue(loc.Get("Str_Settings_TicketPrinter"), name)
            }, false);

            await ticketPrinter!.PrintAsync(name, model, loc.Get("Str_Settings_TicketPrinterTestTitle"));
            // The success message names the printer. Any exception is caught and its message is
            // shown in the status instead.
            TicketPrinterStatus = string.Format(loc.Get("Str_Settings_TicketPrinterTestOk"), name);
        }
        catch (Exception ex)
        {
            TicketPrinterStatus = string.Format(loc.Get("Str_Settings_TicketPrinterTestFailed"), ex.Message);
        }
    }
}
