/*
 * Self-test checks that mount the real settings page or an off-screen shell window, drive its
 * controls the way a user would, and return null on success or a message naming the first
 * expectation that failed. The settings checks open the page with MountRealSettingsPageAsync and
 * close it in a finally block, so a failure part-way still tears the page down. The shift-dialog
 * checks open a shell window inside a fresh service scope, show a dialog through IDialogService,
 * and watch the ShellViewModel's DrawerStack for it. Shared helpers load the organization's
 * currencies and build an unsaved shift with one cash count per currency.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valdarex.WinUI.SelfTest
{
    public static partial class ShellSelfTest
    {
        /// <summary>
        /// Passes when the devices tab shows a non-empty GUID equal to the ViewModel's DeviceId,
        /// and when invoking the copy button hands that same text to the host's clipboard writer.
        /// </summary>
        private static async Task<string?> SettingsDevicesAsync(IServiceProvider services)
        {
            var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
            try
            {
                // The error check sits inside the try so the finally still closes whatever the
                // mount managed to create.
                if (error is not null) return error;

                var vm = page.ViewModel;
                if (ClickTab(page, "DevicesTab") is { } tabError) return tabError;
                // The section may only become visible once the tab change has been processed, so
                // the check polls with a bounded wait instead of reading visibility right away.
                if (!await WaitUntilAsync(() =>
                {
                    var section = FindNamedElement(page, "DevicesSection");
                    return section is not null && section.Visibility == Visibility.Visible;
                }, 2))
                    return "the Este dispositivo section never showed";

                if (FindNamedElement(page, "DeviceIdRow") is not KeyValueRow row) return "no KeyValueRow named DeviceIdRow";
                // Guid.Empty parses successfully, so it is rejected separately as not being a real
                // device id.
                if (!Guid.TryParse(row.Value, out var deviceId) || deviceId == Guid.Empty)
                    return "the device id row shows \"" + row.Value + "\", not a device id";
                // This is an exact string comparison, so the row must show the ViewModel's text
                // with the same formatting, not just the same GUID.
                if (row.Value != vm.DeviceId) return "the device id row does not show the ViewModel's DeviceId";

                if (FindNamedElement(page, "CopyDeviceIdButton") is not Button copyButton) return "no button named CopyDeviceIdButton";
                // ReferenceEquals proves the binding delivered the ViewModel's own command
                // instance, not merely a command that behaves the same way.
                if (!ReferenceEquals(copyButton.Command, vm.CopyDeviceIdCommand)) return "the copy button is not wired to CopyDeviceIdCommand";

                if (services.GetRequiredService<IApplicationHost>() is not WinUiApplicationHost host)
                    return "IApplicationHost is not the WinUiApplicationHost";

                // The writer is replaced with a capturing lambda so the check reads what was
                // copied without using the system clipboard, and the finally below puts the
                // previous writer back even if Invoke throws.
                var previousWriter = host.ClipboardWriter;
                string? written = null;
                host.ClipboardWriter = text => written = text;
                try
                {
                    // Invoking through the automation peer runs the button's command the same way
                    // a click would.
                    if (FrameworkElementAutomationPeer.CreatePeerForElement(copyButton).GetPattern(PatternInterface.Invoke) is not IInvokeProvider invoker)
                        return "the copy button exposes no Invoke pattern";
                    invoker.Invoke();
                    // If the command never called the writer, written stays null and the message
                    // shows empty quotes.
                    return written == vm.DeviceId ? null : "after Copiar the host's clipboard writer got \"" + written + "\", not the device id";
                }
                finally
                {
                    host.ClipboardWriter = previousWriter;
                }
            }
            finally
            {
                CloseSettingsPage(window, navigation);
            }
        }

        /// <summary>
        /// Passes when the connect, disconnect and verify buttons are bound to their commands, and
        /// verify sits inside the connected panel. The organization code row and its copy button
        /// must exist, and exactly one of the local and connected panels must be visible, matching
        /// IsLocalMode.
        /// </summary>
        private static async Task<string?> SettingsServerCardAsync(IServiceProvider services)
        {
            var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
            try
            {
                if (error is not null) return error;

                var vm = page.ViewModel;
                if (FindNamedElement(page, "ConnectServerButton") is not Button connect) return "no button named ConnectServerButton";
                if (!ReferenceEquals(connect.Command, vm.ConnectToServerCommand)) return "the connect button is not wired to ConnectToServerCommand";

                if (FindNamedElement(page, "DisconnectButton") is not Button disconnect) return "no button named DisconnectButton";
                if (!ReferenceEquals(disconnect.Command, vm.DisconnectCommand)) return "the disconnect button is not wired to DisconnectCommand";

                if (FindNamedElement(page, "VerifyServerButton") is not Button verify) return "no button named VerifyServerButton";
                if (!ReferenceEquals(verify.Command, vm.VerifyWithServerCommand)) return "the verify button is not wired to VerifyWithServerCommand";

                // Children.Contains only looks at direct children, so a verify button nested one
                // level deeper would fail this check.
                if (FindNamedElement(page, "ServerConnectedPanel") is not StackPanel connectedPanel || !connectedPanel.Children.Contains(verify))
                    return "the verify button is not inside the panel that only shows when connected";

                if (FindNamedElement(page, "OrganizationCodeRow") is null || FindNamedElement(page, "CopyOrganizationCodeButton") is null)
                    return "the organization code row or its copy button is missing";

                var localPanel = FindNamedElement(page, "ServerLocalPanel");
                var localShown = localPanel is not null && localPanel.Visibility == Visibility.Visible;
                var connectedElement = FindNamedElement(page, "ServerConnectedPanel");
                var connectedShown = connectedElement is not null && connectedElement.Visibility == Visibility.Visible;
                // Comparing the two flags catches both the case where both panels are visible and
                // the case where neither is.
                if (localShown == connectedShown) return "the sync card shows both or neither of the local and connected panels";

                // For example, if IsLocalMode is true and only the local panel is visible,
                // localShown is true, the comparison matches, and the check passes.
                return localShown == vm.IsLocalMode ? null : "the panel shown does not match the ViewModel's connection state";
            }
            finally
            {
                CloseSettingsPage(window, navigation);
            }
        }

        /// <summary>
        /// Passes when the backup tab shows the backups folder, and the list matches the files in
        /// it. Creating a copy must add exactly one file and one list row with a localized
        /// Restaurar button, and the restore-from-file and diagnostics buttons must be bound to
        /// their commands.
        /// </summary>
        private static async Task<string?> SettingsBackupAsync(IServiceProvider services)
        {
            var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
            try
            {
                if (error is not null) return error;

                var vm = page.ViewModel;
                var realDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdarexPOS");
                var backupsDirectory = InstanceLocation.BackupsDirectory;
                // This counts every file in the folder, not just backups, and returns 0 when the
                // folder does not exist yet.
                int CountBackupCopies() => Directory.Exists(backupsDirectory) ? Directory.GetFiles(backupsDirectory).Length : 0;

                // Appending the separator stops a sibling folder whose name merely starts with the
                // same text from matching. The case-insensitive comparison fits Windows paths.
                // Returning here happens before any button is invoked, so no copy is written.
                if (Path.GetFullPath(backupsDirectory).StartsWith(Path.GetFullPath(realDataFolder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return "the backups folder " + backupsDirectory + " is inside the real data folder - this guard refuses to write there";

                if (ClickTab(page, "BackupTab") is { } tabError) return tabError;
                if (!await WaitUntilAsync(() =>
                {
                    var section = FindNamedElement(page, "BackupSection");
                    return section is not null && section.Visibility == Visibility.Visible;
                }, 2))
                    return "the Respaldo section never showed";

                // A containment test is used, so the location line may wrap the folder path in
                // other words.
                if (!vm.BackupsLocation.Contains(backupsDirectory, StringComparison.OrdinalIgnoreCase))
                    return "the location line \"" + vm.BackupsLocation + "\" does not name the backups folder " + backupsDirectory;

                var before = CountBackupCopies();
                // The list and the folder must already agree before a copy is made; otherwise the
                // before + 1 comparison below would mean nothing.
                if (vm.Backups.Count != before) return $"the list shows {vm.Backups.Count} copies but the folder has {before}";

                if (FindNamedElement(page, "CreateBackupButton") is not Button create) return "no button named CreateBackupButton";
                if (!ReferenceEquals(create.Command, vm.CreateBackupCommand)) return "Crear copia is not wired to CreateBackupCommand";
                if (FrameworkElementAutomationPeer.CreatePeerForElement(create).GetPattern(PatternInterface.Invoke) is not IInvokeProvider invoker)
                    return "Crear copia exposes no Invoke pattern";
                invoker.Invoke();

                // Both counts must move together; for example, with before = 3 the wait succeeds
                // only when the folder and the list each hold 4. BackupStatus is appended to show
                // why creation may have failed.
                if (!await WaitUntilAsync(() => CountBackupCopies() == before + 1 && vm.Backups.Count == before + 1, 2))
                    return $"after Crear copia the folder has {CountBackupCopies()} copies and the list {vm.Backups.Count}; expected {before + 1} in both ({vm.BackupStatus})";

                // The row button comes from the list's item template and only exists once the new
                // row renders, so its lookup is polled.
                if (!await WaitUntilAsync(() => FindNamedElement(page, "RestoreBackupButton") is Button, 2))
                    return "the list rendered no Restaurar button for the new copy";
                // The element is looked up again after the wait; the null-forgiving operator
                // depends on it still being present.
                var restore = (Button)FindNamedElement(page, "RestoreBackupButton")!;
                // The expected text comes from the localized resource, so the check follows the
                // current UI language.
                if (restore.Content as string != Localized("Str_Backup_Restore"))
                    return $"the row button reads \"{restore.Content}\", not \"{Localized("Str_Backup_Restore")}\"";

                if (FindNamedElement(page, "RestoreFromFileButton") is not Button restoreFromFile || !ReferenceEquals(restoreFromFile.Command, vm.RestoreFromFileCommand))
                    return "Restaurar desde archivo is not wired to RestoreFromFileCommand";

                if (FindNamedElement(page, "ExportDiagnosticsButton") is not Button exportDiagnostics || !ReferenceEquals(exportDiagnostics.Command, vm.ExportDiagnosticsCommand))
                    return "Exportar diagnostico is not wired to ExportDiagnosticsCommand";

                return null;
            }
            finally
            {
                CloseSettingsPage(window, navigation);
            }
        }

        /// <summary>
        /// Registers the three dialog checks by name with the caller's runner. Each lambda is run
        /// only when the runner chooses to call it, and the checks are awaited one after another.
        /// </summary>
        private static async Task AddShiftDialogsChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
        {
            await checkAsync("shifts.open-dialog-collects-one-count-per-currency", () => OpenShiftDialogAsync(services));
            await checkAsync("shifts.close-dialog-shows-the-difference-and-returns-the-count", () => CloseShiftDialogAsync(services));
            await checkAsync("shifts.details-dialog-shows-the-shift-and-closes", () => ShiftDetailsDialogAsync(services));
        }

        /// <summary>
        /// The ShellViewModel is resolved from the caller's scope and handed to the drawer host, so
        /// dialogs shown through IDialogService land on its DrawerStack. The window is moved to
        /// -8000,-8000 before activation so it lays out without showing on screen.
        /// </summary>
        private static async Task<(ShellWindow Window, ShellViewModel Shell, WinUiNavigationService Navigation, string? Error)> OpenShellWindowAsync(IServiceProvider services, IServiceScope shellScope)
        {
            RestoreSessionIfNeeded(services);
            var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
            services.GetRequiredService<IDrawerHost>().SetShell(shell);
            var navigation = services.GetRequiredService<WinUiNavigationService>();
            var window = ActivatorUtilities.CreateInstance<ShellWindow>(services, shell);
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            // XamlRoot becomes non-null once the window's content is attached to a live visual
            // tree, so this is the readiness signal.
            if (!await WaitUntilAsync(() => ((FrameworkElement)window.Content).XamlRoot is not null, 2))
                return (window, shell, navigation, "the shell window never laid out");
            return (window, shell, navigation, null);
        }

        /// <summary>
        /// Closes drawers at most four times so a drawer that refuses to close cannot hang cleanup.
        /// It then clears the navigation frame and closes the window, which may be null.
        /// </summary>
        private static void CloseShellWindow(ShellWindow? window, ShellViewModel shell, WinUiNavigationService navigation)
        {
            for (var attempt = 0; attempt < 4 && shell.DrawerStack.Count > 0; attempt++)
                shell.CloseDrawerCommand.Execute(null);
            navigation.ClearFrame();
            window?.Close();
        }

        /// <summary>
        /// Requires an authenticated session because currencies are read per organization. The
        /// repository comes from a short-lived scope that is disposed after the query.
        /// </summary>
        private static async Task<(IReadOnlyList<Currency>? Currencies, string? Error)> LoadCurrenciesAsync(IServiceProvider services)
        {
            var session = services.GetRequiredService<ISessionService>();
            if (!session.IsAuthenticated) return (null, "no restorable session - cannot read the organization's currencies");

            using var scope = services.CreateScope();
            var currencies = await scope.ServiceProvider.GetRequiredService<ICurrencyRepository>().GetAllAsync(session.OrganizationId, false, default);
            // An empty list is reported as an error because the dialog checks index the first
            // amount row.
            return currencies.Count == 0 ? (null, "the database has no currency") : (currencies, null);
        }

        /// <summary>
        /// Shows the open-shift dialog for every currency and checks that there is one row and one
        /// CurrencyAmountInput per currency. It then types 25 into the first input, confirms, and
        /// verifies that the returned counts carry the 25 for that currency.
        /// </summary>
        private static async Task<string?> OpenShiftDialogAsync(IServiceProvider services)
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, error) = await OpenShellWindowAsync(services, shellScope);
            try
            {
                if (error is not null) return error;

                var (currencies, currencyError) = await LoadCurrenciesAsync(services);
                if (currencies is null) return currencyError;

                var dialogs = services.GetRequiredService<IDialogService>();
                // The task is held rather than awaited, because it only completes after the dialog
                // is confirmed, which this check does further down.
                var task = dialogs.ShowOpenShiftDialogAsync(currencies);
                // Including IsFaulted ends the wait early when showing the dialog throws, instead
                // of waiting out the full timeout.
                if (!await WaitUntilAsync(() => shell.DrawerStack.Any(d => d.ViewModel is OpenShiftDialogViewModel) || task.IsFaulted, 2))
                    return "the open-shift dialog never reached the DrawerStack";
                if (task.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException so the message names the
                    // real cause.
                    var cause = task.Exception!.GetBaseException();
                    return "ShowOpenShiftDialogAsync threw " + cause.GetType().Name + ": " + cause.Message;
                }

                var entry = shell.DrawerStack.First(d => d.ViewModel is OpenShiftDialogViewModel);
                var vm = (OpenShiftDialogViewModel)entry.ViewModel;
                if (entry.View is not OpenShiftDialogView) return "the drawer's view is not an OpenShiftDialogView";
                if (vm.Amounts.Count != currencies.Count)
                    return $"the dialog has {vm.Amounts.Count} amount row(s) for {currencies.Count} currency(ies)";

                if (!await WaitUntilAsync(() => FindAllDescendants<CurrencyAmountInput>(window.Content).Count() == currencies.Count, 2))
                    return $"the mounted view has {FindAllDescendants<CurrencyAmountInput>(window.Content).Count()} CurrencyAmountInput(s), expected {currencies.Count}";

                var inputs = FindAllDescendants<CurrencyAmountInput>(window.Content).ToList();
                // Except checks that each input's label appears among the row labels; because
                // counts were already compared, a mismatch here means a label is wrong, though
                // duplicates would go unnoticed.
                if (inputs.Select(i => i.CurrencyLabel).Except(vm.Amounts.Select(a => a.CurrencyLabel)).Any())
                    return "an input's label is not one of the rows' currency labels";

                // Setting the control's Amount property mirrors typing, so the following wait
                // tests the TwoWay binding back to the row.
                inputs.First(i => i.CurrencyLabel == vm.Amounts[0].CurrencyLabel).Amount = 25m;
                if (!await WaitUntilAsync(() => vm.Amounts[0].Amount == 25m, 2))
                    return $"typing 25 into the first input left the row at {vm.Amounts[0].Amount} - the TwoWay binding does not reach the ViewModel";

                if (!vm.ConfirmCommand.CanExecute(null)) return "the Confirm command cannot execute";
                vm.ConfirmCommand.Execute(null);
                if (!await WaitUntilAsync(() => task.IsCompleted, 2)) return "confirming did not complete the dialog";

                var counts = await task;
                if (counts is null) return "a confirmed dialog returned null";
                if (counts.Count != currencies.Count)
                    return $"the result has {counts.Count} count(s) for {currencies.Count} currency(ies)";
                // The result row is matched by currency id, not by position, so its order does not
                // matter.
                if (counts.First(r => r.CurrencyId == vm.Amounts[0].CurrencyId).InitialAmount != 25m)
                    return "the result does not carry the 25 typed into the first row";
                return null;
            }
            finally
            {
                // Runs even on failure; the shell scope is disposed afterwards by its using
                // declaration.
                CloseShellWindow(window, shell, navigation);
            }
        }

        /// <summary>
        /// Builds a shift that is never persisted, opened three hours before now. It is Closed when
        /// closedAt is given and Open otherwise, and each currency gets a cash count with an
        /// initial amount of 100 linked through shift.Id as it stands after construction.
        /// </summary>
        private static Shift InMemoryShift(IEnumerable<Currency> currencies, DateTime? closedAt = null)
        {
            var shift = new Shift
            {
                OpenedAt = DateTime.UtcNow.AddHours(-3),
                ClosedAt = closedAt,
                Status = closedAt is null ? ShiftStatus.Open : ShiftStatus.Closed
            };
            foreach (var currency in currencies)
                shift.CashCounts.Add(new ShiftCashCount { ShiftId = shift.Id, CurrencyId = currency.Id, InitialAmount = 100m });
            return shift;
        }
    }
}
