using System.Globalization;
using System.Runtime.ExceptionServices;
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Shifts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Self-test that drives the real shell to open a shift, close it from the dashboard's
/// "Cerrar turno" button, and check the closing count and the closed shift's figures.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Opens a shift, counts it from the closing count the dashboard opens, and checks what
    /// that count shows and what the closed shift stores. Returns null on success, or a
    /// description of the first check that failed.
    /// </summary>
    public static async Task<string?> QuantityDecimalsDriveFiguresAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<Ui.Core.Services.ISessionService>();
        if (!session.IsAuthenticated) return "no restorable session";

        // Shifts an earlier run left open are closed first and restored afterwards.
        var closedBefore = await CloseEveryOpenShiftAsync(services);

        Guid currencyId;
        Guid shiftId;
        using (var setupScope = services.CreateScope())
        {
            var registers = await setupScope.ServiceProvider
                .GetRequiredService<ICashRegisterRepository>()
                .GetAllAsync(session.OrganizationId);
            var currencies = await setupScope.ServiceProvider
                .GetRequiredService<ICurrencyRepository>()
                .GetAllAsync(session.OrganizationId);
            if (registers.Count == 0 || currencies.Count == 0)
            {
                return "the copy has no cash register or currency to open a shift with";
            }

            currencyId = currencies.OrderBy(c => c.Order).First().Id;
            var shift = await setupScope.ServiceProvider.GetRequiredService<IShiftService>().OpenAsync(
                session.OrganizationId,
                registers[0].Id,
                session.UserId,
                [new ShiftCashCount { CurrencyId = currencyId, InitialAmount = 100m }]);
            shiftId = shift.Id;
        }

        using var scope = services.CreateScope();

        // The whole shell is mounted: the dashboard's command is what opens the count.
        var (window, shell, navigation, dashboard, failure) =
            await MountDashboardAsync(services, scope);

        string? problem = null;
        Exception? failed = null;
        try
        {
            if (failure is not null)
            {
                problem = failure;
            }
            else
            {
                var dashboardViewModel = dashboard!.ViewModel;
                if (!dashboardViewModel.HasActiveShift)
                {
                    problem = "the dashboard does not see the shift that was just opened";
                }
                else
                {
                    // Pressing the dashboard's own button is pressing the cashier's: the command
                    // the markup binds is the one that opens the closing count.
                    var closeButton = CloseShiftButtonOf(dashboard);

                    // Shown only with a shift open, and the command that opens it runs.
                    if (closeButton.Visibility != Visibility.Visible)
                    {
                        problem = "with an open shift the close button is not the visible one";
                    }
                    else if (closeButton.Command is null || !closeButton.Command.CanExecute(null))
                    {
                        problem = "the close button's command cannot execute with a shift open";
                    }
                    else
                    {
                        closeButton.Command.Execute(null);
                        if (!await WaitLongAsync(() => shell!.DrawerStack.Count(d =>
                                d.ViewModel is CloseShiftDialogViewModel) == 1))
                        {
                            problem = "pressing Cerrar turno opened no drawer";
                        }
                        else
                        {
                            var count = (CloseShiftDialogViewModel)shell!.DrawerStack
                                .First(d => d.ViewModel is CloseShiftDialogViewModel).ViewModel;
                            var row = count.Rows.FirstOrDefault(r => r.CurrencyId == currencyId);
                            if (row is null)
                            {
                                problem = "the closing count has no row for the shift's currency";
                            }
                            else if (row.InitialAmountFormatted != 100m.ToString("N2", CultureInfo.CurrentCulture))
                            {
                                problem = "the closing count shows an initial amount of "
                                    + $"{row.InitialAmountFormatted}, not the 100 the shift opened with";
                            }
                            else if (row.ExpectedFormatted != row.InitialAmountFormatted)
                            {
                                problem = $"nothing was sold yet the closing count expects "
                                    + $"{row.ExpectedFormatted} rather than the initial amount";
                            }
                            else
                            {
                                // The cashier counts 95, which is the value the close must carry.
                                row.ActualAmount = 95m;
                                count.ConfirmCommand.Execute(null);
                                if (!await WaitLongAsync(() => !dashboardViewModel.HasActiveShift))
                                {
                                    problem = $"after confirming the count the dashboard still reports a shift"
                                        + $" (error: \"{dashboardViewModel.ShiftErrorMessage}\")";
                                }
                                else
                                {
                                    // The difference the user sees is what is stored: 95 counted
                                    // against the 100 it opened with.
                                    using var closeScope = services.CreateScope();
                                    var closed = await closeScope.ServiceProvider
                                        .GetRequiredService<IShiftRepository>().GetByIdAsync(shiftId);
                                    if (closed is null)
                                    {
                                        problem = "the shift disappeared";
                                    }
                                    else if (closed.Status != ShiftStatus.Closed || closed.ClosedAt is null)
                                    {
                                        problem = $"the shift is {closed.Status} after closing it from the dashboard";
                                    }
                                    else
                                    {
                                        var stored = closed.CashCounts
                                            .FirstOrDefault(c => c.CurrencyId == currencyId);
                                        if (stored is null || stored.ActualAmount != 95m)
                                        {
                                            problem = $"the shift's final count is {stored?.ActualAmount}, not the 95 typed";
                                        }
                                        else if (stored.Difference != -5m)
                                        {
                                            problem = $"the shift's difference is {stored.Difference}, expected -5"
                                                + " (95 counted against 100)";
                                        }
                                        else
                                        {
                                            problem = null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            failed = ex;
        }

        // The shell is closed in every case: a test that leaves it up would block the
        // server from ever exiting.
        CloseShellWindow(window, shell, navigation);

        // The shifts the run closed over are reopened afterwards.
        await RestoreShiftsAsync(services, closedBefore);

        if (failed is not null) ExceptionDispatchInfo.Capture(failed).Throw();
        return problem;
    }
}
