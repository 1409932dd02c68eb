/*
 * Runs one self-test step against the real Settings users tab: it generates a recovery code
 * through the drawer and returns null on success or a message naming the first check that failed.
 * Before the page mounts, the owner's password hash is replaced with a known one and the existing
 * recovery_code setting's payload is captured. Both are read through a DbContext from a scope
 * separate from the page's. The finally block uses that same context to put both back, so an early
 * return still leaves the isolated database as it was found.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Users;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Drives the real shell window and Settings page a user sees, end to end,
/// against an isolated database.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Walks the recovery-code card: a wrong password produces no code, the
    /// right one produces a code that is stored only as a hash, the drawer
    /// cannot be closed until the code is marked as saved, and the card's
    /// status changes once a code was issued.
    /// </summary>
    public static async Task<string?> RunRecoveryCodeCardAsync(IServiceProvider services)
    {
        // This run issues a recovery code under a known password, so the
        // owner's password and recovery-code setting are put back afterwards.
        using var scope = services.CreateScope();
        // The shell is handed to the drawer host so drawers the page opens are pushed onto this
        // shell's DrawerStack, which the checks below poll.
        var shell = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var session = services.GetRequiredService<ISessionService>();

        using var otherScope = services.CreateScope();
        // This context is kept until the finally block. It holds the captured originals and
        // performs the restore.
        var db = otherScope.ServiceProvider.GetRequiredService<ValdarexDbContext>();
        var hasher = otherScope.ServiceProvider.GetRequiredService<IPasswordHasher>();
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == session.UserId);
        if (user is null) return "the signed-in user is not in the isolated copy";
        var passwordHash = user.PasswordHash;
        var orgId = session.OrganizationId;
        // Read untracked so the payload is a snapshot. A null payload means no setting existed
        // before, and the restore then deletes whatever the run created.
        var recoveryCodes = await db.Settings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.OrganizationId == orgId
                && s.Group == "auth" && s.Name == "recovery_code");
        var recoveryCodesPayload = recoveryCodes?.Payload;
        // Saved before the page mounts, so the dialog can later be given a password that is known
        // to be correct.
        user.PasswordHash = hasher.Hash("guard-pass-1");
        await db.SaveChangesAsync();

        var mounting = MountRealUsersTabAsync(services);
        try
        {
            await mounting;
        }
        catch
        {
            // The page never mounted, so only the password has to be put back.
            user.PasswordHash = passwordHash;
            await db.SaveChangesAsync();
            throw;
        }
        var (window, page, navigation, opened) = await mounting;

        try
        {
            // A non-null value is the mount's failure message. Returning here still runs finally,
            // so the password is restored.
            if (opened is not null) return opened;

            var users = page.ViewModel.UsersViewModel;
            var card = FindNamedElement(page, "RecoveryCard");
            if (card is null) return "Usuarios y roles has no recovery-code card (no element named RecoveryCard)";

            // Polls the condition until it holds or the wait of 2 runs out; false means it never
            // held.
            var rendered = await WaitUntilAsync(() => EffectivelyVisible(card, page), 2);
            if (!rendered)
                return $"the recovery-code card is not on screen (visible {EffectivelyVisible(card, page)}, {card.ActualWidth}x{card.ActualHeight})";

            var read = await WaitUntilAsync(() => users.RecoveryStatus is not null, 2);
            if (!read) return "the card never read its status";
            // Captured so the final check can require a different status after a code is issued.
            var before = users.RecoveryStatus;

            var error = await InvokeButtonAsync(page, "GenerateRecoveryButton");
            if (error is not null) return error;

            var drawerOpened = await WaitUntilAsync(
                () => shell.DrawerStack.Any(d => d.ViewModel is RecoveryCodeDialogViewModel), 2);
            if (!drawerOpened) return "\"Generar código nuevo\" opened no drawer";
            var entry = shell.DrawerStack.First(d => d.ViewModel is RecoveryCodeDialogViewModel);
            if (entry.View is not RecoveryCodeDialogView view)
                return "the drawer's view is not a RecoveryCodeDialogView";
            var dialog = (RecoveryCodeDialogViewModel)entry.ViewModel;

            // Typed where the person types it: the command reads the box
            // only when it runs.
            dialog.CurrentPassword = "not-the-password";
            await dialog.GenerateCommand.ExecuteAsync(null);
            // A refused password must leave NewCode empty and set an error message. Either a code
            // or a missing error counts as failure.
            if (dialog.NewCode.Length != 0 || dialog.ErrorMessage.Length == 0)
                return "a wrong password still produced a code";

            dialog.CurrentPassword = "guard-pass-1";
            await dialog.GenerateCommand.ExecuteAsync(null);
            // Normalize yields null for text that is not a valid code. The normalized form is what
            // the hash check below verifies.
            var code = RecoveryCode.Normalize(dialog.NewCode);
            if (code is null) return "the right password produced no valid code";

            var codePanel = FindNamedElement(view, "CodePanel") as RecoveryCodePanel;
            // The panel must show exactly the dialog's NewCode text, not a reformatted version.
            if (codePanel is null || !await WaitUntilAsync(() => codePanel.Code == dialog.NewCode, 2))
                return "the drawer's recovery panel was not given the new code";

            // A fresh scope reads the setting as the repository now sees it, independent of the
            // contexts used so far.
            using (var checkScope = services.CreateScope())
            {
                var stored = await checkScope.ServiceProvider.GetRequiredService<ISettingsRepository>()
                    .GetAsync(orgId, "auth", "recovery_code", SettingScope.Organization, null);
                // Both conditions are needed: the payload must not contain the plain code, and the
                // hasher must verify the code against it.
                if (stored is null || stored.Payload.Contains(code, StringComparison.Ordinal) ||
                    !checkScope.ServiceProvider.GetRequiredService<IPasswordHasher>().Verify(code, stored.Payload))
                    return "the code was not stored as a hash of what the drawer showed";

                // Close must stay disabled until the saved box is ticked.
                if (dialog.CloseCommand.CanExecute(null))
                    return "the drawer can be closed before the code is saved";

                // Returns an error message if the checkbox could not be found or toggled.
                var toggled = ToggleCheckBox(view, "Recovery.Saved");
                if (toggled is not null) return toggled;

                if (!await WaitUntilAsync(() => dialog.CloseCommand.CanExecute(null), 2))
                    return "ticking the check did not enable Cerrar";

                dialog.CloseCommand.Execute(null);
                if (!await WaitUntilAsync(
                        () => !shell.DrawerStack.Any(d => d.ViewModel is RecoveryCodeDialogViewModel), 2))
                    return "Cerrar did not close the drawer";

                if (!await WaitUntilAsync(() => users.RecoveryStatus != before, 2))
                    return "the card kept its old status after a code was issued";

                return null;
            }
        }
        finally
        {
            CloseSettingsPage(window, navigation);
            // Clearing drops every tracked entity, including the user modified earlier, so the
            // re-reads below load current rows.
            db.ChangeTracker.Clear();

            var me = await db.Users.FirstOrDefaultAsync(u => u.Id == session.UserId);
            if (me is not null) me.PasswordHash = passwordHash;

            var settings = await db.Settings.FirstOrDefaultAsync(s => s.OrganizationId == orgId
                && s.Group == "auth" && s.Name == "recovery_code");
            if (settings is not null)
            {
                // With no original payload the run's setting is deleted; otherwise its payload is
                // overwritten with the captured original.
                if (recoveryCodesPayload is null) db.Settings.Remove(settings);
                else settings.Payload = recoveryCodesPayload;
            }
            // One save writes both the password and the setting restore.
            await db.SaveChangesAsync();
        }
    }

    // Toggles a CheckBox through its automation peer - the same path a cashier takes. The repeat
    // ShellSelfTest.34, which stays out of the build, holds it too.
    private static string? ToggleCheckBox(Microsoft.UI.Xaml.FrameworkElement root, string automationId)
    {
        var box = FindAllDescendants<Microsoft.UI.Xaml.Controls.CheckBox>(root).FirstOrDefault(c => AutomationProperties_Id(c) == automationId);
        if (box == null)
        {
            return "no check box with id " + automationId;
        }

        if (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(box)
            .GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Toggle) is not Microsoft.UI.Xaml.Automation.Provider.IToggleProvider toggle)
        {
            return automationId + " exposes no Toggle pattern";
        }

        toggle.Toggle();
        return null;
    }
}
