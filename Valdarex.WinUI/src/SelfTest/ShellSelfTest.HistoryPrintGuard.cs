/*
 * Runs one self-test that opens the lot-movement-history drawer in a fresh DI scope, compares its
 * printable listing with its movements, then fires Print, expecting the print service to refuse
 * because there is no window. The check starts only when the shell presenter holds no window. Once
 * the drawer has been opened, every exit closes the drawers, clears navigation and closes the test
 * window. The result is null for a pass, otherwise a failure message.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Input;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services.Printing;
using Valdarex.WinUI.Shell;

namespace Valdarex.WinUI.SelfTest;

/// <summary>Headless smoke tests for the WinUI shell.</summary>
public static partial class ShellSelfTest
    {
        /// <summary>
        /// Opens the lot-movement-history drawer and checks that its printable listing
        /// matches the movements and that the Print command reaches the print service's
        /// own "no window" guard instead of opening a real print dialog.
        /// Returns null on success, otherwise a description of the failure.
        /// </summary>
        private static async Task<string?> CheckHistoryPrintGuardAsync(IServiceProvider services)
        {
            RestoreSessionIfNeeded(services);
            // A live CurrentWindow would let the print service find a window and show a real
            // dialog, so the test stops here.
            if (services.GetRequiredService<WinUiShellPresenter>().CurrentWindow != null)
            {
                return "the shell presenter has a live window, so printing here would open a real dialog - this guard cannot run safely";
            }

            using var scope = services.CreateScope();
            var (window, shell, navigation, drawerTask, history, _, _, error) = await OpenHistoryDrawerAsync(services, scope);
            try
            {
                if (error != null)
                {
                    return error;
                }

                var (headers, rows) = history.GetPrintableListing();
                // Needs at least one header and exactly one row per movement; for example, 3
                // movements must give 3 rows.
                if (headers.Count == 0 || rows.Count != history.Movements.Count)
                {
                    return $"the printable listing has {headers.Count} header(s) and {rows.Count} row(s) for {history.Movements.Count} movement(s)";
                }

                if (!history.PrintCommand.CanExecute(null))
                {
                    return "the drawer's Print command cannot execute";
                }

                try
                {
                    // Returning normally counts as a failure, because only the "no window"
                    // InvalidOperationException proves the guard was reached.
                    history.PrintCommand.Execute(null);
                    return "PrintCommand returned without reaching the print service's own guard - a print dialog may have opened";
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("no window", StringComparison.OrdinalIgnoreCase))
                {
                    // The guard message alone does not show which implementation threw it, so the
                    // registered service type is checked as well.
                    return services.GetRequiredService<IPrintService>() is WinUiPrintService
                        ? null
                        : "the registered IPrintService is not the WinUI one";
                }
                catch (Exception ex)
                {
                    return "PrintCommand threw " + ex.GetType().Name + " instead of the print service's own InvalidOperationException: " + ex.Message;
                }
            }
            finally
            {
                // Runs even when an error was returned above: drawers close first, then the frame
                // is cleared and the window closed.
                await CloseDrawersAsync(shell, drawerTask);
                navigation.ClearFrame();
                window.Close();
            }
        }
    }
