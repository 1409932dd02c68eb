/*
 * Runs checks against real WinUI windows of the app: the close-shift and shift-details dialogs
 * opened through the dialog service, the active/inactive switches of the Productos and
 * Nomencladores pages, and the custom title strip of the shell and login windows. Each check
 * returns null when it passes, or a sentence naming the first thing that failed. The
 * Add...ChecksAsync methods await each check through a caller-supplied runner, under a stable
 * name, one after the other. Dialog checks wait for their drawer on the shell's DrawerStack, then
 * drive its ViewModel and search the mounted visual tree. Each window is torn down in a finally
 * block or by a using, so a failing or throwing check still closes what it opened.
 */
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Shifts;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Page = Microsoft.UI.Xaml.Controls.Page;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using IServiceProvider = System.IServiceProvider;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Comprobaciones de los dialogos de turno, de los toggles activo/inactivo del
/// dominio y de la franja de titulo, en ventanas desplazadas fuera de la pantalla
/// que se cierran al terminar.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Opens the close-shift dialog over an in-memory shift with no sales and checks that it mounts
    /// one counted input per currency. It then sets 70 on the first counted input and expects the
    /// row, the shown difference, its colour and the confirmed result to follow.
    /// </summary>
    private static async Task<string?> CloseShiftDialogAsync(IServiceProvider services)
    {
        // The scope is disposed only when the method ends, after the finally block below has
        // closed the shell window.
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, errorReason) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            // Returning from inside the try still runs the finally, so a half-opened shell window
            // is closed too.
            if (errorReason is not null)
            {
                return errorReason;
            }

            var (currencies, currenciesError) = await LoadCurrenciesAsync(services);
            if (currencies is null)
            {
                return currenciesError;
            }

            var dialogs = services.GetRequiredService<IDialogService>();
            // Turno en memoria sin ventas: lo esperado de cada divisa es su apertura.
            var shift = InMemoryShift(currencies);
            // The returned task is held unawaited while the check drives the dialog; the code
            // later waits for it to complete after ConfirmCommand runs.
            var pending = dialogs.ShowCloseShiftDialogAsync(shift, [], currencies, "Self Test");

            // The wait also ends on a faulted task, so an exception thrown while building the
            // dialog is reported with its type and message rather than as a timeout.
            if (!await WaitUntilAsync(
                () => shell.DrawerStack.Any(d => d.ViewModel is CloseShiftDialogViewModel) || pending.IsFaulted))
            {
                return "the close-shift dialog never reached the DrawerStack";
            }

            if (pending.IsFaulted)
            {
                return "ShowCloseShiftDialogAsync threw "
                    + pending.Exception?.GetBaseException().GetType().Name
                    + ": " + pending.Exception?.GetBaseException().Message;
            }

            var entry = shell.DrawerStack.First(d => d.ViewModel is CloseShiftDialogViewModel);
            var vm = (CloseShiftDialogViewModel)entry.ViewModel;
            // The searches for inputs and TextBlocks below walk window.Content, so they rely on
            // this view being the one mounted in the drawer.
            if (entry.View is not CloseShiftDialogView)
            {
                return "the drawer's view is not a CloseShiftDialogView";
            }

            // One row is expected per currency passed to the dialog, in the same count.
            if (vm.Rows.Count != currencies.Count)
            {
                return $"the dialog has {vm.Rows.Count} row(s) for {currencies.Count} currency(ies)";
            }

            // La vista monta un CurrencyAmountInput por divisa.
            if (!await WaitUntilAsync(() => FindAllDescendants<CurrencyAmountInput>(window.Content).Count() == currencies.Count))
            {
                return "the mounted view does not carry one CurrencyAmountInput per currency";
            }

            // Sin operar, lo contado es la apertura y la diferencia es cero.
            var row = vm.Rows[0];
            // With nothing sold the expected amount equals the opening, so a row counted at its
            // opening starts at 100 with a difference of 0.
            if (row.ActualAmount != 100m || row.Difference != 0m)
            {
                return $"with nothing sold the first row expects 100 but reads counted {row.ActualAmount}, difference {row.Difference}";
            }

            // El control que mide la divisa: al teclear, lo contado de la fila sigue.
            var firstInput = FindAllDescendants<CurrencyAmountInput>(window.Content)
                .ToList()
                .First(i => i.CurrencyLabel == Localized(services, "Str_Shift_ActualAmount"));
            // The first input whose label equals the localized counted-amount text is taken as the
            // first row's input, and setting its Amount plays the cashier's typing.
            firstInput.Amount = 70m;

            // Polled rather than read at once, since the value set on the control may not have
            // reached the row yet.
            if (!await WaitUntilAsync(() => row.ActualAmount == 70m))
            {
                return $"typing 70 into a counted input left the first row at {row.ActualAmount}";
            }

            // La diferencia y su signo las calcula el ViewModel; la vista la muestra tal cual.
            if (row.Difference != -30m || !row.IsShort)
            {
                return $"counting 70 against 100 gave difference {row.Difference}, IsShort {row.IsShort}";
            }

            // La vista muestra la diferencia con formato N2 y el color de peligro.
            var showing = FindAllDescendants<TextBlock>(window.Content)
                .Where(t => t.Visibility == Visibility.Visible
                    && t.Text == (-30m).ToString("N2", System.Globalization.CultureInfo.CurrentCulture))
                .ToList();
            // Worked example: 70 counted against 100 gives -30, formatted N2 in the current
            // culture, such as -30.00; any visible TextBlock with exactly that text passes.
            if (showing.Count == 0)
            {
                return "no visible TextBlock shows the -30.00 difference";
            }

            // Both brushes are compared through ColorOf rather than by reference, and only the
            // first matching TextBlock is checked.
            if (ColorOf(showing[0].Foreground) != ColorOf((Brush)Application.Current.Resources["DangerDarkBrush"]))
            {
                return "the short difference is painted " + ColorOf(showing[0].Foreground) + ", not the danger token";
            }

            vm.ConfirmCommand.Execute(null);

            if (!await WaitUntilAsync(() => pending.IsCompleted))
            {
                return "confirming did not complete the dialog";
            }

            // Awaited only once completed; a faulted task would rethrow here and leave the method
            // as an exception after the finally has closed the window.
            var result = await pending;
            if (result is null)
            {
                return "a confirmed dialog returned null";
            }

            // First throws when the result has no entry for the row's currency, and that exception
            // leaves the method instead of a returned message.
            if (result.First(r => r.CurrencyId == row.CurrencyId).ActualAmount != 70m)
            {
                return "the result does not carry the 70 counted";
            }

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>Texto de la clave en el idioma activo.</summary>
    private static string Localized(IServiceProvider services, string key) =>
        services.GetRequiredService<ILocalizationService>().Get(key);

    /// <summary>
    /// Detalles de un turno: el dialogo muestra el nombre del cajero en la vista montada
    /// y se completa al cerrarlo.
    /// </summary>
    private static async Task<string?> ShiftDetailsDialogAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, errorReason) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            if (errorReason is not null)
            {
                return errorReason;
            }

            var (currencies, currenciesError) = await LoadCurrenciesAsync(services);
            if (currencies is null)
            {
                return currenciesError;
            }

            var dialogs = services.GetRequiredService<IDialogService>();

            // Turno en memoria abierto ahora.
            var shift = InMemoryShift(currencies, DateTime.UtcNow);
            // The cashier name passed here is the exact text later searched for among the mounted
            // TextBlocks.
            var pending = dialogs.ShowShiftDetailsDialogAsync(shift, [], currencies, "Ana Detalle", "$0");

            if (!await WaitUntilAsync(
                () => shell.DrawerStack.Any(d => d.ViewModel is ShiftDetailsDialogViewModel) || pending.IsFaulted))
            {
                return "the shift-details dialog never reached the DrawerStack";
            }

            if (pending.IsFaulted)
            {
                return "ShowShiftDetailsDialogAsync threw "
                    + pending.Exception?.GetBaseException().GetType().Name
                    + ": " + pending.Exception?.GetBaseException().Message;
            }

            var entry = shell.DrawerStack.First(d => d.ViewModel is ShiftDetailsDialogViewModel);
            var vm = (ShiftDetailsDialogViewModel)entry.ViewModel;
            if (entry.View is not ShiftDetailsDialogView)
            {
                return "the drawer's view is not a ShiftDetailsDialogView";
            }

            // The ViewModel is checked before the view, so a name missing from the view further
            // down is traced to the view rather than to the data.
            if (vm.CashierName != "Ana Detalle" || vm.Rows.Count != currencies.Count)
            {
                return $"the ViewModel reads cashier \"{vm.CashierName}\" with {vm.Rows.Count} row(s)";
            }

            // El nombre del cajero aparece entero en la vista montada.
            if (!await WaitUntilAsync(
                () => FindAllDescendants<TextBlock>(window.Content).Any(t => t.Text == "Ana Detalle")))
            {
                return "the cashier's name never appeared in the mounted view";
            }

            // Only completion of the pending task is checked after closing; its result is not
            // read.
            vm.CloseCommand.Execute(null);

            if (!await WaitUntilAsync(() => pending.IsCompleted))
            {
                return "Close did not complete the dialog";
            }

            return null;
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// Toggles activo/inactivo del dominio: Productos y Nomencladores.
    /// </summary>
    private static async Task AddTableTogglesChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // Each check is awaited before the next starts, so the two pages are never mounted at the
        // same time.
        await checkAsync("responsive.products-active-switch-is-whole-and-under-its-header",
            () => ProductsActiveSwitchAsync(services));
        // The Nomencladores check is wrapped in WithCustomersPermissionsAsync, so its page mounts
        // inside that call.
        await checkAsync("responsive.nomenclators-active-switch-is-whole-and-under-its-header",
            () => WithCustomersPermissionsAsync(services, () => NomenclatorsActiveSwitchAsync(services)));
    }

    /// <summary>Productos: toggles activo/inactivo de la pagina real.</summary>
    private static async Task<string?> ProductsActiveSwitchAsync(IServiceProvider services)
    {
        // A session is restored before the real page is mounted.
        RestoreSessionIfNeeded(services);
        using var shellScope = services.CreateScope();
        var (window, page, shell, navigation, errorReason) = await MountRealProductsPageAsync(services, shellScope);
        try
        {
            return errorReason is not null
                ? errorReason
                : await RunToggleChecksAsync(window, page, "Productos");
        }
        finally
        {
            // Teardown runs in a set order: any drawers the toggles opened are closed first, then
            // the frame is cleared, and only then is the window closed.
            await CloseAllDrawersAsync(shell);
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Nomencladores: toggles activo/inactivo, medidos en la pestaña Marcas.
    /// </summary>
    private static async Task<string?> NomenclatorsActiveSwitchAsync(IServiceProvider services)
    {
        // The mount is disposed by the using when the method leaves, after the finally has closed
        // its drawers.
        using var mount = await MountNomenclatorsAsync(services);
        try
        {
            // A null page or a null ViewModel is reported as a failed mount, and the finally still
            // closes the drawers.
            if (mount.Page?.ViewModel == null)
            {
                return "the Nomencladores page did not mount";
            }

            // Switching to the brands tab first means the switches measured are those of the
            // Marcas tab.
            mount.Page.ViewModel.SetTabCommand.Execute("brands");
            return await RunToggleChecksAsync(mount.Window, mount.Page, "Nomencladores / Marcas");
        }
        finally
        {
            await CloseAllDrawersAsync(mount.Shell);
        }
    }

    /// <summary>
    /// Franja de titulo propia: la zona libre arrastra la ventana y los controles que
    /// hay en ella siguen clicables, en la shell y en la pantalla de acceso.
    /// </summary>
    private static async Task AddTitleBarChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        await checkAsync("titlebar.shell-drags-from-the-free-strip-and-keeps-the-rate-chip-clickable",
            () => ShellTitleBarAsync(services));
        await checkAsync("titlebar.login-drags-from-the-free-strip-and-keeps-es-en-clickable",
            () => LoginTitleBarAsync(services));
    }

    /// <summary>
    /// Checks a title strip in order. The window must draw into the title bar, and the strip must
    /// be at least 30 px high and, with the system buttons, span the window width within 2 px. Drag
    /// rectangles must exist and never intersect control rectangles, and every point of a 6 px
    /// sample grid must be drag or control, never both or neither. No visible control may end past
    /// the strip's right edge. Returns the first failure, or null.
    /// </summary>
    private static string? CheckStrip(
        Window window, Shell.TitleBarHelper bar, IReadOnlyList<FrameworkElement> interactive, int expectedControls)
    {
        if (!window.ExtendsContentIntoTitleBar)
        {
            return "the window still shows the system title bar (ExtendsContentIntoTitleBar is false)";
        }

        // Recomputed before reading, so Strip, CaptionRects and PassthroughRects reflect the
        // current layout.
        bar.Recompute();
        var strip = bar.Strip;
        if (strip.IsEmpty || strip.Height < 30)
        {
            return $"the strip is {strip.Width}x{strip.Height} px";
        }

        // La franja mas los botones del sistema ocupan el ancho de la ventana.
        if (bar.RightInsetDip <= 0)
        {
            return "the system buttons report no width, so nothing is reserved for them";
        }

        // RightInsetDip is in device-independent units; scaling by RasterizationScale gives
        // physical pixels comparable with ClientSize. Example: 138 at scale 1.5 rounds to 207 px,
        // so a 1000 px wide window needs a strip of 793 px, within 2 px.
        var systemButtons = (int)Math.Round(
            bar.RightInsetDip * window.Content.XamlRoot.RasterizationScale);
        if (Math.Abs(strip.Width + systemButtons - window.AppWindow.ClientSize.Width) > 2)
        {
            return $"the strip ({strip.Width} px) plus the system buttons ({systemButtons} px) is not the window width ({window.AppWindow.ClientSize.Width} px)";
        }

        if (bar.CaptionRects.Count == 0)
        {
            return "no part of the strip drags the window";
        }

        var interactiveRects = bar.PassthroughRects;
        // At least expectedControls, not exactly: extra passthrough regions do not fail the check.
        if (interactiveRects.Count < expectedControls)
        {
            return $"{interactiveRects.Count} interactive controls are declared in the strip, expected {expectedControls}";
        }

        // Ningún control aparece dentro de una zona de arrastre: la superposición sería el
        // error inverso (clicar no responde porque manda la ventana).
        foreach (var control in interactiveRects)
        {
            if (bar.CaptionRects.Any(c => c.Intersects(control)))
            {
                return "a drag rectangle overlaps an interactive control, so clicking it would drag the window";
            }
        }

        // Cada punto de la franja libre arrastra; cada punto de un control no.
        for (var y = strip.Y + 2; y < strip.Bottom; y += 6)
        {
            // Sampling starts 2 px inside the strip and steps 6 px, so a strip 40 px high starting
            // at Y=0 is probed at y = 2, 8, 14, 20, 26, 32 and 38. Rectangles are half-open: the
            // left and top edges count, the right and bottom edges do not.
            for (var x = strip.X + 2; x < strip.Right; x += 6)
            {
                var isControl = interactiveRects.Any(p => x >= p.X && x < p.Right && y >= p.Y && y < p.Bottom);
                var isCaption = bar.CaptionRects.Any(c => x >= c.X && x < c.Right && y >= c.Y && y < c.Bottom);
                // Equal flags mean the point is in both sets or in neither, the two cases the
                // message tells apart.
                if (isCaption == isControl)
                {
                    return isControl
                        ? $"the point ({x},{y}) is both a control and a drag zone"
                        : $"the point ({x},{y}) of the free strip does not drag the window";
                }
            }
        }

        var scale = window.Content.XamlRoot.RasterizationScale;
        foreach (var element in interactive)
        {
            // Hidden or zero-width controls take no place in the strip, so they are skipped.
            if (element.ActualWidth <= 0 || element.Visibility != Visibility.Visible)
            {
                continue;
            }

            // The control's right edge in window coordinates is scaled to physical pixels to
            // compare with strip.Right, with 1 px of slack for rounding.
            var right = element.TransformToVisual((UIElement)window.Content)
                .TransformPoint(new Windows.Foundation.Point(element.ActualWidth, 0)).X * scale;
            if (right > strip.Right + 1)
            {
                return $"a control ends at x={right:0} px, under the system buttons that start at {strip.Right} px";
            }
        }

        return null;
    }

    /// <summary>
    /// Franja de la shell: el chip de la tasa cae dentro de la franja de titulo y sigue
    /// clicable mientras la zona libre arrastra la ventana.
    /// </summary>
    private static async Task<string?> ShellTitleBarAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        if (!services.GetRequiredService<ISessionService>().IsAuthenticated)
        {
            return "no restorable session - the shell cannot be opened";
        }

        using var shellScope = services.CreateScope();
        // The shell ViewModel comes from the scope and is handed to the drawer host before the
        // window is created with it.
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var window = ActivatorUtilities.CreateInstance<ShellWindow>(services, shell);
        // Moved far off-screen before activation, as the other windows in these checks are.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        try
        {
            // XamlRoot stays null until the content is in a live visual tree, so nothing is
            // measured before then.
            if (!await WaitUntilAsync(() => window.Content.XamlRoot is not null))
            {
                return "the shell window never laid out";
            }

            // Con texto, el chip de la tasa ocupa sitio en la franja de titulo.
            shell.RateChipText = "1 USD = 240 CUP";
            // The wait needs both the chip laid out with a width and the title bar to have
            // declared at least one passthrough region.
            if (!await WaitUntilAsync(() => window.RateChipInStrip.ActualWidth > 0
                                             && window.TitleBar.PassthroughRects.Count > 0))
            {
                return "the rate chip never took a place in the title strip";
            }

            // A further fixed 150 ms pause comes after the wait and before any position is read.
            await Task.Delay(150);
            var top = window.RateChipInStrip.TransformToVisual(window.Content).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            // The chip's top edge, in window coordinates, must lie between 0 and the height of the
            // strip element.
            if (top < 0 || top > window.TitleStripElement.ActualHeight)
            {
                return "the rate chip is not inside the title strip";
            }

            // El chip es clicable a la vez que la franja vacía arrastra la ventana.
            return CheckStrip(window, window.TitleBar, [window.RateChipInStrip], expectedControls: 1);
        }
        finally
        {
            // The frame is cleared before the window is closed.
            navigation.ClearFrame();
            window.Close();
        }
    }

    /// <summary>
    /// Franja de la pantalla de acceso: la zona libre arrastra la ventana y ES / EN siguen
    /// clicables. El dispositivo y la sesion se leen de una carpeta temporal que se borra
    /// al terminar.
    /// </summary>
    private static async Task<string?> LoginTitleBarAsync(IServiceProvider services)
    {
        // Each run gets its own temp folder, named with a dashless Guid, so the device and session
        // files are never the app's own.
        var temp = Path.Combine(Path.GetTempPath(), "valdarex-selftest-titlebar-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        using var scope = services.CreateScope();
        var localization = services.GetRequiredService<ILocalizationService>();
        var auth = scope.ServiceProvider.GetRequiredService<LocalAuthService>();
        // The device config and the token store both point into the folder that was just created
        // empty.
        var device = new DeviceConfigService(Path.Combine(temp, "device.json"));
        var store = new LocalTokenStore(Path.Combine(temp, "session.json"));
        // The LoginViewModel is built by hand so its target resolver reads those temp files; its
        // other dependencies come from the root provider or the scope.
        var viewModel = new Valdarex.Ui.Core.Views.Login.LoginViewModel(
            auth,
            services.GetRequiredService<ISessionService>(),
            new LoginTargetResolver(store, device, auth),
            services.GetRequiredService<INavigationService>(),
            scope.ServiceProvider.GetRequiredService<Valdarex.Audit.Abstractions.IAuditLogger>(),
            scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Views.License.LicenseViewModel>(),
            scope.ServiceProvider.GetRequiredService<Valdarex.Ui.Core.Services.IDialogService>(),
            scope.ServiceProvider.GetRequiredService<Valdarex.Catalog.Abstractions.ISettingsRepository>(),
            localization,
            scope.ServiceProvider.GetRequiredService<UserLanguagePreference>());
        var window = ActivatorUtilities.CreateInstance<LoginWindow>(services, viewModel);
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        window.Activate();
        try
        {
            // The page, its XamlRoot and a top bar with a width are all required before the strip
            // can be measured.
            if (!await WaitUntilAsync(() => window.Page is { } page
                                             && page.XamlRoot is not null
                                             && page.TopBarElement.ActualWidth > 0))
            {
                return "the login window never laid out";
            }

            // ES y EN se declaran como zonas interactivas de la franja.
            if (!await WaitUntilAsync(() => window.TitleBar.PassthroughRects.Count >= 2))
            {
                return "ES / EN never became interactive regions of the strip";
            }

            // A fixed 150 ms pause after the wait, before the strip is measured.
            await Task.Delay(150);
            var page = window.Page;
            var interactive = new List<FrameworkElement>();
            // TopInteractive supplies the controls whose right edges CheckStrip compares with the
            // strip; two passthrough regions are required.
            interactive.AddRange(page.TopInteractive);
            return CheckStrip(window, window.TitleBar, interactive, expectedControls: 2);
        }
        finally
        {
            window.Close();
            // An IOException from deleting the temp folder is swallowed, so it cannot replace the
            // check's returned result with an exception.
            try { Directory.Delete(temp, recursive: true); } catch (IOException) { }
        }
    }
}
