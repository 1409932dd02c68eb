/*
 * Self-test checks for the dashboard. The open-shift check closes every shift and clears the
 * device's register. It then drives the dashboard's open-shift drawer and checks the result three
 * ways: against the shift repository, against the device register store, and through a freshly
 * built PosViewModel. Its finally block puts back the shifts, the added register and the previous
 * assignment. The two registration methods pass named check factories to a caller-supplied
 * checkAsync callback. WithPermissionsAsync swaps the session's permission keys for the duration
 * of a body, and RegisterRowsMismatch compares painted table rows, view model rows and repository
 * counts.
 */
namespace Valdarex.WinUI.SelfTest;

using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Con todos los turnos cerrados y el equipo sin caja asignada, el boton de abrir
    /// turno pide la caja, no abre sin ella y recuerda la elegida como la del equipo.
    /// </summary>
    /// <param name="services">Host levantado por App.</param>
    /// <returns>Vacío si todo encaja, o un motivo.</returns>
    private static async Task<string?> DashboardOpensAShiftAskingForTheRegisterAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var session = services.GetRequiredService<ISessionService>();
        // Every repository query below is scoped by session.OrganizationId, so without an
        // authenticated session the check returns a reason instead of running.
        if (!session.IsAuthenticated)
        {
            return "no restorable session";
        }

        var realFolder = Path.GetDirectoryName(InstanceLocation.RealDatabasePath);
        // Full paths are compared case-insensitively. If the instance directory is the folder of
        // the real database, the check stops, because it rewrites the device register assignment
        // and may add a register row.
        if (string.Equals(Path.GetFullPath(InstanceLocation.Directory), Path.GetFullPath(realFolder!),
                StringComparison.OrdinalIgnoreCase))
        {
            return "the run is not on a relocated data folder: it would write the real device's register";
        }

        var store = services.GetRequiredService<IDeviceRegisterStore>();
        // Captured before anything changes so the finally block can store this exact value again,
        // including null.
        var previouslyAssigned = store.RegisterId;
        // The returned value is handed to RestoreShiftsAsync at the end, after the shifts opened
        // by the test are closed again.
        var before = await CloseEveryOpenShiftAsync(services);
        CashRegister? added = null;
        using (var scope = services.CreateScope())
        {
            var registerRepo = scope.ServiceProvider.GetRequiredService<ICashRegisterRepository>();
            // The drawer must offer a real choice. With fewer than two registers one is added, for
            // example one existing plus the new one. It is kept in added so the cleanup can
            // deactivate it.
            if ((await registerRepo.GetAllAsync(session.OrganizationId, false)).Count < 2)
            {
                added = new CashRegister { OrganizationId = session.OrganizationId, Name = "zz Caja self-test" };
                await registerRepo.SaveAsync(added);
            }
        }

        // El equipo arranca sin caja: el cajon tiene que preguntarla.
        store.Save(null);
        // Declared with using var, so this scope lives until the method returns, past both the
        // checks and the finally cleanup.
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, page, error) = await MountDashboardAsync(services, shellScope);
        try
        {
            if (error != null)
            {
                return error;
            }

            var vm = page.ViewModel;
            // Sanity check that the view model agrees with the state just forced, before any
            // button is pressed.
            if (vm.HasActiveShift)
            {
                return "the dashboard reports an active shift although every shift was just closed";
            }

            ((Microsoft.UI.Xaml.Controls.Button)page.FindName("OpenShiftButton")).Command.Execute(null);
            // Waits for either a drawer or an error message, so a failure that happens before the
            // drawer ends the wait without running into the timeout.
            if (!await WaitLongAsync(() =>
                    shell.DrawerStack.Any(d => d.ViewModel is OpenShiftDialogViewModel) ||
                    vm.ShiftErrorMessage.Length > 0))
            {
                return "pressing Abrir turno opened no drawer";
            }

            if (vm.ShiftErrorMessage.Length > 0)
            {
                return $"Abrir turno failed before the drawer: \"{vm.ShiftErrorMessage}\"";
            }

            // First cannot throw here: the wait succeeded, and the error case has already
            // returned, so such a drawer is on the stack.
            var dialog = (OpenShiftDialogViewModel)shell.DrawerStack
                .First(d => d.ViewModel is OpenShiftDialogViewModel).ViewModel;
            // A register list of at least two entries is needed, because the later pick must
            // differ from the first entry.
            if (!dialog.AsksForRegister || dialog.Registers.Count < 2)
            {
                return $"a computer with no register among several was not offered the registers " +
                       $"(AsksForRegister {dialog.AsksForRegister}, {dialog.Registers.Count} listed)";
            }

            // An amount is filled in so that the register is the only missing input. Confirming
            // must then set HasError.
            dialog.Amounts[0].Amount = 80m;
            dialog.ConfirmCommand.Execute(null);
            if (!dialog.HasError)
            {
                return "confirming with no register chosen raised no error";
            }

            using (var checkScope = services.CreateScope())
            {
                // Besides the error flag, the repository must hold zero open shifts for the
                // organization, proving nothing was written.
                if ((await checkScope.ServiceProvider.GetRequiredService<IShiftRepository>()
                        .GetAllAsync(session.OrganizationId, ShiftStatus.Open)).Count > 0)
                {
                    return "a shift was opened with no register chosen";
                }
            }

            // Picks the last register, not the first, so a dialog that silently falls back to
            // index 0 cannot pass the check.
            var chosen = dialog.Registers[dialog.Registers.Count - 1];
            // If the first and last entries share an Id, a pick cannot be told apart from a
            // default, so the check gives up with a reason.
            if (chosen.Id == dialog.Registers[0].Id)
            {
                return "the copy offers a single register, the check cannot tell a pick from a default";
            }

            dialog.SelectedRegister = chosen;
            dialog.ConfirmCommand.Execute(null);
            // The second confirm runs with a register selected; the dashboard's HasActiveShift
            // flag is polled until it turns true or the wait fails.
            if (!await WaitLongAsync(() => vm.HasActiveShift))
            {
                return $"after choosing the register the dashboard still reports no shift (error: \"{vm.ShiftErrorMessage}\")";
            }

            using (var checkScope = services.CreateScope())
            {
                var open = (await checkScope.ServiceProvider.GetRequiredService<IShiftRepository>()
                    .GetAllAsync(session.OrganizationId, ShiftStatus.Open)).ToList();
                // Exactly one open shift must exist, and it must sit on the chosen register.
                if (open.Count != 1)
                {
                    return $"{open.Count} shift(s) are open after opening one";
                }

                if (open[0].CashRegisterId != chosen.Id)
                {
                    return "the shift opened on a register other than the one chosen in the drawer";
                }
            }

            // The store must now hold the chosen Id, so later sessions on this computer use that
            // register.
            if (store.RegisterId != chosen.Id)
            {
                return "the chosen register was not remembered as this computer's";
            }

            using (var posScope = services.CreateScope())
            {
                // A new scope yields a fresh PosViewModel. After InitializeAsync it must see the
                // shift without any state shared with the dashboard. Returning null here still
                // runs the finally block.
                var pos = posScope.ServiceProvider.GetRequiredService<PosViewModel>();
                await pos.InitializeAsync();
                if (!pos.HasActiveShift)
                {
                    return "a new PosViewModel does not see the shift of the register this computer just took";
                }

                return null;
            }
        }
        finally
        {
            // Cleanup order: close the window, then close the shifts the test opened, and only
            // then put the earlier shifts back.
            CloseShellWindow(window, shell, navigation);
            await CloseEveryOpenShiftAsync(services);
            try
            {
                // The added register is deactivated by saving it with Active false, not deleted.
                // Any failure is swallowed so the remaining restore steps still run.
                if (added != null)
                {
                    using var cleanupScope = services.CreateScope();
                    added.Active = false;
                    await cleanupScope.ServiceProvider.GetRequiredService<ICashRegisterRepository>().SaveAsync(added);
                }
            }
            catch
            {
            }

            // previouslyAssigned may be null, which restores the unassigned state.
            store.Save(previouslyAssigned);
            await RestoreShiftsAsync(services, before);
        }
    }

    /// <summary>
    /// El boton de cerrar turno del dashboard.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Button CloseShiftButtonOf(DashboardPage page) =>
        (Microsoft.UI.Xaml.Controls.Button)page.FindName("CloseShiftButton");

    /// <summary>
    /// Registra las pruebas de reacomodo de las tarjetas del dashboard por perfil.
    /// </summary>
    private static async Task AddDashboardReflowChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // Each check is passed a name and a lambda, so its body runs only when checkAsync invokes
        // it. The awaits make the checks run one after another.
        await checkAsync("responsive.dashboard-cashier-cards-reflow-without-cutting-anything",
            () => DashboardReflowAsync(services, CashierKeys, "CashierVariant", 1));
        await checkAsync("responsive.dashboard-manager-cards-reflow-without-cutting-anything",
            () => DashboardReflowAsync(services, ManagerKeys, "ManagerVariant", 2));
        await checkAsync("responsive.dashboard-admin-cards-reflow-without-cutting-anything",
            () => DashboardReflowAsync(services, AdminKeys, "AdminVariant", 3));
        // The admin register-rows check runs with AdminKeys swapped into the session through
        // WithPermissionsAsync.
        await checkAsync("responsive.dashboard-admin-registers-card-goes-alone-when-narrow",
            () => WithPermissionsAsync(services, AdminKeys, () => CheckAdminRegisterRowsAt1092Async(services)));
    }

    /// <summary>
    /// El nombre de la tarjeta, o el de su tipo si no tiene.
    /// </summary>
    private static string CardName(Microsoft.UI.Xaml.FrameworkElement card) =>
        string.IsNullOrEmpty(card.Name) ? card.GetType().Name : card.Name;

    /// <summary>
    /// Registra las pruebas de las variantes y paneles del dashboard.
    /// </summary>
    private static async Task AddDashboardVariantChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // Registered in this order and awaited one at a time, so each dashboard check finishes
        // before the next starts.
        await checkAsync("dashboard.variant-follows-the-permission-keys",
            () => DashboardVariantFollowsPermissionsAsync(services));
        await checkAsync("dashboard.manager-paints-its-panels-and-disables-what-does-not-exist",
            () => DashboardManagerPanelsAsync(services));
        await checkAsync("dashboard.admin-paints-its-panels-and-disables-what-does-not-exist",
            () => DashboardAdminPanelsAsync(services));
        await checkAsync("dashboard.register-table-opens-the-shift-detail",
            () => DashboardRegisterTableDetailAsync(services));
        await checkAsync("dashboard.register-table-open-and-close-buttons-reach-their-dialogs",
            () => DashboardRegisterTableShiftButtonsAsync(services));
        await checkAsync("dashboard.week-chart-draws-one-bar-per-day",
            () => DashboardWeekChartAsync(services));
        await checkAsync("dashboard.low-stock-card-lists-the-products-under-minimum",
            () => DashboardLowStockCardAsync(services));
        await checkAsync("dashboard.destinations-that-exist-navigate",
            () => DashboardDestinationsNavigateAsync(services));
        await checkAsync("dashboard.destination-without-permission-is-off-with-a-reason",
            () => DashboardDestinationWithoutPermissionAsync(services));
    }

    /// <summary>
    /// Corre el cuerpo con esas claves de permiso en la sesion y deja las de antes al salir.
    /// </summary>
    private static async Task<T> WithPermissionsAsync<T>(
        IServiceProvider services, string[] permissions, Func<Task<T>> body)
    {
        RestoreSessionIfNeeded(services);
        // SetSession is called on the concrete SessionService resolved here; the open-shift check
        // reads the ISessionService registration instead.
        var session = services.GetRequiredService<SessionService>();
        // Captured so the finally block can restore the keys even when the body throws.
        var original = session.PermissionKeys;
        // All current fields are passed back unchanged, so only the permission keys differ.
        session.SetSession(session.UserId, session.OrganizationId, session.DeviceId, session.UserName,
            session.UserEmail, permissions, session.AccessToken, session.RefreshToken);
        try
        {
            return await body();
        }
        finally
        {
            // The session fields are read again here. If the body changed the user or the tokens,
            // those new values stay, and only the keys are reverted.
            session.SetSession(session.UserId, session.OrganizationId, session.DeviceId, session.UserName,
                session.UserEmail, original, session.AccessToken, session.RefreshToken);
        }
    }

    /// <summary>
    /// Dice si no casan las filas que pinta la tabla, las que tiene el
    /// ViewModel y las cajas que hay en la base.
    /// </summary>
    private static string RegisterRowsMismatch(
        DashboardViewModel vm, CashRegisterTable table, int repositoryCount)
    {
        // Only elements whose AutomationId is "CashRegisterTable.Row" count as painted rows.
        var painted = FindAllDescendants<Microsoft.UI.Xaml.FrameworkElement>(table)
            .Count(e => AutomationProperties.GetAutomationId(e) == "CashRegisterTable.Row");
        // Returns an empty string, not null, when all three counts agree. For example, 3 painted,
        // 3 in the view model and 4 in the repository yields the message.
        return painted == vm.Registers.Count && vm.Registers.Count == repositoryCount
            ? string.Empty
            : $"the table draws {painted} register row(s), the ViewModel holds {vm.Registers.Count}, the repository has {repositoryCount}";
    }

}
