namespace Valdarex.WinUI.SelfTest;

using System.Globalization;
using System.Security.Cryptography;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

public static partial class ShellSelfTest
{
    /// <summary>
    /// La pestaña «Actualizaciones» muestra la línea de versión de un build de
    /// desarrollo, el botón de comprobar APAGADO y el banner de instalar oculto.
    /// La prueba sólo lee los controles nombrados dentro de la vista; el
    /// device.json del equipo real tiene que quedar igual tras abrir la pestaña.
    /// </summary>
    private static async Task<string?> SettingsUpdatesTabAsync(IServiceProvider services)
    {
        var deviceJsonBefore = DeviceJsonFingerprint();
        var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
        try
        {
            if (error is not null)
                return error;

            var clicked = ClickTab(page!, "UpdatesTab");
            if (clicked is not null)
                return clicked;

            if (!await WaitUntilAsync(
                () => VisibleSettingsSections(page!).SequenceEqual(["UpdatesSection"]),
                seconds: 2))
                return "after clicking UpdatesTab the visible sections are ["
                    + string.Join(", ", VisibleSettingsSections(page!)) + "]";

            if (FindNamedElement(page!, "UpdatesVersionText") is not TextBlock versionLine)
                return "the Actualizaciones tab has no TextBlock named UpdatesVersionText";
            if (versionLine.Text != Localized("Str_Settings_Updates_VersionDev"))
                return $"the version line reads \"{versionLine.Text}\", not \"{Localized("Str_Settings_Updates_VersionDev")}\"";

            if (FindNamedElement(page!, "UpdatesCheckButton") is not Button checkButton)
                return "the Actualizaciones tab has no button named UpdatesCheckButton";
            if (checkButton.IsEnabled)
                return "Buscar actualizaciones is enabled in a development build";

            // El banner y su botón existen dentro de la vista, pero empiezan
            // invisibles.
            if (FindNamedElement(page!, "UpdatesInstallButton") is not Button
                || FindNamedElement(page!, "UpdatesInstallButton")?.Parent is not FrameworkElement installRow
                || installRow.Visibility != Visibility.Collapsed)
                return "the install button's panel is showing although nothing was found";

            return DeviceJsonFingerprint() == deviceJsonBefore
                ? null
                : "opening the Actualizaciones tab changed the real device.json";
        }
        finally
        {
            CloseSettingsPage(window, navigation);
        }
    }

    /// <summary>La ruta del device.json real del equipo.</summary>
    private static string RealDeviceJsonPath() => Path.Combine(
        Valdarex.Ui.Core.Infrastructure.Instances.InstanceLocation.RealDirectory,
        "device.json");

    /// <summary>La huella de <c>device.json</c> para saber si una prueba lo
    /// movió: «missing» si no existe; si no, el hash del contenido más la fecha
    /// de escritura, así que también atrapa una reescritura con el mismo
    /// contenido.</summary>
    private static string DeviceJsonFingerprint()
    {
        var path = RealDeviceJsonPath();
        if (!File.Exists(path))
            return "missing";

        var content = SHA256.HashData(File.ReadAllBytes(path));
        return Convert.ToHexString(content) + "@" + File.GetLastWriteTimeUtc(path).Ticks;
    }

    /// <summary>
    /// Monta la página de ajustes REAL en el Frame de navegación de una ventana
    /// propia y la devuelve ya con su árbol pintado y su ViewModel terminado de
    /// inicializar.
    ///
    /// Se llega a ella con <c>NavigateTo&lt;SettingsViewModel&gt;()</c>, el
    /// mismo camino que el clic en el sidebar, y no construyéndola a pelo.
    ///
    /// La ventana nace FUERA de la pantalla (coordenada negativa), así el
    /// escritorio del usuario no ve nada.
    /// </summary>
    private static async Task<(Window? Window, SettingsPage? Page,
        WinUiNavigationService Navigation, string? Error)> MountRealSettingsPageAsync(
        IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var navigation = services.GetRequiredService<WinUiNavigationService>();

        var frame = new Frame();
        var window = new Window { Content = frame };
        window.AppWindow.Move(new PointInt32(-8000, -8000));
        window.Activate();

        navigation.SetFrame(new FrameNavigationTarget(frame));
        navigation.NavigateTo<Valdarex.Ui.Core.Views.Settings.SettingsViewModel>();

        if (frame.Content is not SettingsPage page)
            return (window, null, navigation, "navigating to SettingsViewModel did not produce a SettingsPage");

        if (!await WaitUntilAsync(
                () => page.ViewModel?.SyncStatusText?.Length > 0,
                seconds: 2))
            return (window, page, navigation, "the settings ViewModel never finished InitializeAsync");

        if (!await WaitUntilAsync(
                () => page.XamlRoot is not null && VisualTreeHelper.GetChildrenCount(page) > 0,
                seconds: 2))
            return (window, page, navigation, "the page never laid out - no template was ever applied");

        await Task.Delay(150);
        return (window, page, navigation, null);
    }

    /// <summary>Quita la página del Frame y cierra su ventana de prueba.</summary>
    private static void CloseSettingsPage(Window window, WinUiNavigationService navigation)
    {
        navigation.ClearFrame();
        window.Close();
    }

    /// <summary>
    /// Pulsa la pestaña con ese <c>x:Name</c>; devuelve el error o null.
    /// </summary>
    private static string? ClickTab(SettingsPage page, string tabName)
    {
        if (FindNamedElement(page, tabName) is not SettingsTabButton tab)
            return $"no tab named {tabName}";

        // Se invoca el primer botón de la pestaña por su patrón de
        // automatización, no por coordenadas.
        var button = FindAllDescendants<Button>(tab).FirstOrDefault();
        if (button is null)
            return $"{tabName} has no button inside";

        var peer = FrameworkElementAutomationPeer.CreatePeerForElement(button);
        if (peer.GetPattern(PatternInterface.Invoke) is not Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke)
            return $"{tabName}'s button exposes no Invoke pattern";

        invoke.Invoke();
        return null;
    }

    /// <summary>
    /// Qué secciones quedan visibles en este momento, en su orden de aparición.
    /// </summary>
    private static List<string> VisibleSettingsSections(SettingsPage page) =>
        SettingsSectionNames
            .Where(name => FindNamedElement(page, name) is
            {
                Visibility: Microsoft.UI.Xaml.Visibility.Visible,
            })
            .ToList();

    /// <summary>
    /// El sidebar de la ventana principal ya no tiene entrada propia de
    /// auditoría, y la de «Ajustes» está visible, con su texto, y al
    /// seleccionarla abre la página de ajustes con su ViewModel.
    /// </summary>
    private static async Task<string?> SettingsSidebarEntryAsync(IServiceProvider services)
    {
        using var shellScope = services.CreateScope();
        var (window, shell, navigation, error) = await OpenShellWindowAsync(services, shellScope);
        try
        {
            if (error is not null)
                return error;

            if (FindNamedElement(window.Content, "Nav") is not NavigationView nav)
                return "the shell window has no NavigationView named Nav";

            var items = nav.MenuItems.Concat(nav.FooterMenuItems)
                .OfType<NavigationViewItem>()
                .ToList();
            if (items.Any(item => item.Tag as string == "audit"))
                return "the sidebar still has its own Auditoria entry - it is a tab of Ajustes now, as in WPF";

            var settingsItem = items.FirstOrDefault(item => item.Tag as string == "settings");
            if (settingsItem is null)
                return "the sidebar has no entry tagged \"settings\"";
            if (settingsItem.Visibility != Visibility.Visible)
                return "the Ajustes entry is collapsed for a session that holds settings.manage";
            if (settingsItem.Content as string != Localized("Str_Nav_Settings"))
                return $"the Ajustes entry reads \"{settingsItem.Content}\", not \"{Localized("Str_Nav_Settings")}\"";

            nav.SelectedItem = settingsItem;
            if (FindNamedElement(window.Content, "ContentFrame") is not Frame frame)
                return "the shell window has no Frame named ContentFrame";

            if (!await WaitUntilAsync(
                    () => frame.Content is SettingsPage { ViewModel: not null },
                    seconds: 2))
                return "selecting the entry showed " + (frame.Content?.GetType().Name ?? "nothing")
                    + " instead of a SettingsPage with its ViewModel";

            return shell.ActiveSection == "settings"
                ? null
                : "ActiveSection is \"" + shell.ActiveSection + "\" after opening Ajustes";
        }
        finally
        {
            CloseShellWindow(window, shell, navigation);
        }
    }

    /// <summary>
    /// La página abre en «General» y cada pestaña, pulsada en orden, deja
    /// visible sólo su propia sección.
    /// </summary>
    private static async Task<string?> SettingsTabSwitchAsync(IServiceProvider services)
    {
        var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
        try
        {
            if (error is not null)
                return error;

            var vm = page!.ViewModel;
            if (!await WaitUntilAsync(
                    () => VisibleSettingsSections(page!).SequenceEqual(["GeneralSection"]),
                    seconds: 2))
                return "the page opens on General, but shows ["
                    + string.Join(", ", VisibleSettingsSections(page!)) + "]";

            (string Tab, string Key, string Section)[] tour =
            [
                ("PosTab", "pos", "PosSection"),
                ("DevicesTab", "dispositivos", "DevicesSection"),
                ("UsersTab", "usuarios", "UsersSection"),
                ("AuditTab", "auditoria", "AuditSection"),
                ("LicenseTab", "licencia", "LicenseSection"),
                ("BackupTab", "respaldo", "BackupSection"),
                ("UpdatesTab", "actualizaciones", "UpdatesSection"),
                ("GeneralTab", "general", "GeneralSection"),
            ];

            foreach (var (tab, key, section) in tour)
            {
                var clicked = ClickTab(page!, tab);
                if (clicked is not null)
                    return clicked;

                if (!await WaitUntilAsync(
                        () => VisibleSettingsSections(page!).SequenceEqual([section]),
                        seconds: 2))
                    return $"after clicking {tab} the visible sections are [{string.Join(", ", VisibleSettingsSections(page!))}], expected only [{section}] (CurrentTab={vm.CurrentTab}, expected {key})";
            }

            return null;
        }
        finally
        {
            CloseSettingsPage(window, navigation);
        }
    }

    /// <summary>
    /// El combo del separador decimal lleva su etiqueta, está ligado a las tres
    /// opciones del ViewModel y en los dos sentidos; elegir sin guardar no toca
    /// el device.json real.
    /// </summary>
    private static async Task<string?> SettingsDecimalSeparatorComboAsync(IServiceProvider services)
    {
        var deviceJsonBefore = DeviceJsonFingerprint();
        var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
        try
        {
            if (error is not null)
                return error;

            var vm = page!.ViewModel;
            if (FindNamedElement(page, "DecimalSeparatorCombo") is not FormComboBox combo)
                return "the General tab has no combo named DecimalSeparatorCombo";
            if (combo.Label != Localized("Str_Settings_DecimalSeparator"))
                return $"the combo's label is \"{combo.Label}\", not \"{Localized("Str_Settings_DecimalSeparator")}\"";
            if (combo.ItemsSource is not IEnumerable<DecimalSeparatorOption> options || options.Count() != 3)
                return "the combo is not bound to the ViewModel's three DecimalSeparatorOptions";
            if (!Equals(combo.SelectedValue, vm.SelectedDecimalSeparator))
                return $"the combo shows \"{combo.SelectedValue}\" but the ViewModel holds \"{vm.SelectedDecimalSeparator}\"";

            var original = vm.SelectedDecimalSeparator;
            try
            {
                var point = options
                    .First(option => option.Label == Localized("Str_Settings_DecimalSeparator_Point"))
                    .Value;
                if (point == original)
                    return "the stored separator is already Punto - the guard has nothing to change";

                combo.SelectedValue = point;
                if (!await WaitUntilAsync(
                        () => vm.SelectedDecimalSeparator == point,
                        seconds: 2))
                    return "choosing Punto in the combo left the ViewModel at \""
                        + vm.SelectedDecimalSeparator + "\" - the binding is not two-way";
            }
            finally
            {
                vm.SelectedDecimalSeparator = original;
            }

            return DeviceJsonFingerprint() == deviceJsonBefore
                ? null
                : "choosing a separator without saving changed the real device.json";
        }
        finally
        {
            CloseSettingsPage(window, navigation);
        }
    }

    /// <summary>
    /// «Guardar» aplica idioma, tema y separador decimal en vivo, sin reiniciar.
    /// El ViewModel escribe en su propio device.json temporal; al terminar se
    /// restauran los valores y las culturas de antes y el real queda igual.
    /// </summary>
    private static async Task<string?> SettingsSaveAppliesLiveAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var realDeviceJsonBefore = DeviceJsonFingerprint();
        var tempDirectory = Path.Combine(
            Path.GetTempPath(),
            "valdarex-selftest-device-" + Guid.NewGuid().ToString("N"));
        var tempDeviceJson = Path.Combine(tempDirectory, "device.json");
        var loc = services.GetRequiredService<ILocalizationService>();
        var theme = services.GetRequiredService<IThemeService>();

        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<SettingsViewModel>(
            scope.ServiceProvider,
            new DeviceConfigService(tempDeviceJson));
        await vm.InitializeAsync();

        var originalLanguage = loc.CurrentLanguage;
        var originalTheme = theme.CurrentTheme;
        var originalSeparator = vm.SelectedDecimalSeparator;
        var uiQueue = services.GetRequiredService<DispatcherQueue>();
        var foundCulture = await ReadOnUiThreadAsync(uiQueue, () => CultureInfo.CurrentCulture);
        var foundUiCulture = await ReadOnUiThreadAsync(uiQueue, () => CultureInfo.CurrentUICulture);
        var foundDefaultCulture = CultureInfo.DefaultThreadCurrentCulture;
        var foundDefaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;
        loc.SetDecimalSeparator(DecimalSeparatorChoice.Auto);

        string? failure;
        try
        {
            failure = await SaveAndMeasureAsync(
                vm,
                loc,
                theme,
                services.GetRequiredService<DispatcherQueue>(),
                tempDeviceJson,
                originalLanguage,
                originalTheme);
        }
        finally
        {
            vm.SelectedLanguage = originalLanguage;
            vm.SelectedTheme = originalTheme;
            vm.SelectedDecimalSeparator = originalSeparator;
            await SaveOnUiThreadAsync(uiQueue, vm);
            try
            {
                Directory.Delete(tempDirectory, recursive: true);
            }
            catch (IOException)
            {
            }

            CultureInfo.DefaultThreadCurrentCulture = foundDefaultCulture;
            CultureInfo.DefaultThreadCurrentUICulture = foundDefaultUiCulture;
            await ReadOnUiThreadAsync(uiQueue, () =>
            {
                CultureInfo.CurrentCulture = foundCulture;
                CultureInfo.CurrentUICulture = foundUiCulture;
                return 0;
            });
        }

        if (failure is not null)
            return failure;

        return DeviceJsonFingerprint() == realDeviceJsonBefore
            ? null
            : "Guardar changed the real device.json even though the ViewModel had its own config file";
    }

    /// <summary>
    /// Guarda desde el hilo de la UI y mide allí la cultura y el separador con
    /// que se formatean los números, antes y después de cada «Guardar».
    /// </summary>
    private static async Task<string?> SaveAndMeasureAsync(
        SettingsViewModel vm,
        ILocalizationService loc,
        IThemeService theme,
        DispatcherQueue uiQueue,
        string tempDeviceJson,
        string originalLanguage,
        string originalTheme)
    {
        vm.SelectedLanguage = originalLanguage;
        var chosen = DecimalSeparatorFor(originalLanguage) == "." ? "," : ".";
        vm.SelectedDecimalSeparator = chosen;

        if ((await ReadUiFormattingAsync()).Separator == chosen)
            return "the UI thread already formats with \"" + chosen
                + "\" before Guardar, so this guard could not tell a live change from none";

        await SaveOnUiThreadAsync(uiQueue, vm);
        var afterSave = await ReadUiFormattingAsync();
        if (afterSave.Separator != chosen)
            return $"after Guardar the UI thread formats numbers with \"{afterSave.Separator}\", expected \"{chosen}\" - the new separator is not live";

        if (vm.StatusMessage != loc.Get("Str_Settings_SavedOk"))
            return "Guardar did not report success (StatusMessage=\"" + vm.StatusMessage + "\")";

        vm.SelectedLanguage = originalLanguage == "en" ? "es" : "en";
        vm.SelectedTheme = theme.AvailableThemes.First(
            candidate => !string.Equals(candidate, originalTheme, StringComparison.OrdinalIgnoreCase));
        await SaveOnUiThreadAsync(uiQueue, vm);

        if (loc.CurrentLanguage != vm.SelectedLanguage)
            return $"after Guardar the language is \"{loc.CurrentLanguage}\", expected \"{vm.SelectedLanguage}\" without a restart";
        if (!string.Equals(theme.CurrentTheme, vm.SelectedTheme, StringComparison.OrdinalIgnoreCase))
            return $"after Guardar the theme is \"{theme.CurrentTheme}\", expected \"{vm.SelectedTheme}\" without a restart";

        var afterSwitch = await ReadUiFormattingAsync();
        if (afterSwitch.Culture != CultureNameFor(vm.SelectedLanguage))
            return "after switching language the UI thread's culture is " + afterSwitch.Culture
                + ", expected " + CultureNameFor(vm.SelectedLanguage);
        if (afterSwitch.Separator != chosen)
            return $"switching language undid the separator choice: \"{afterSwitch.Separator}\" instead of \"{chosen}\"";

        if (!File.Exists(tempDeviceJson)
            || !File.ReadAllText(tempDeviceJson).Contains(vm.SelectedTheme, StringComparison.OrdinalIgnoreCase))
            return "Guardar did not write the ViewModel's own device config file (no theme in it)";

        return null;

        Task<(string Culture, string Separator)> ReadUiFormattingAsync() =>
            ReadOnUiThreadAsync(uiQueue, () => (
                CultureInfo.CurrentCulture.Name,
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
    }

    /// <summary>Ejecuta el comando «Guardar» del ViewModel en el hilo de la UI.</summary>
    private static Task SaveOnUiThreadAsync(DispatcherQueue queue, SettingsViewModel vm)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(async () =>
            {
                try
                {
                    await vm.SaveCommand.ExecuteAsync(null);
                    done.SetResult();
                }
                catch (Exception exception)
                {
                    done.SetException(exception);
                }
            }))
            done.SetException(new InvalidOperationException("the UI queue is shutting down"));

        return done.Task;
    }

    /// <summary>Lee un valor en el hilo de la UI.</summary>
    private static Task<T> ReadOnUiThreadAsync<T>(DispatcherQueue queue, Func<T> read)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(() => done.SetResult(read())))
            done.SetException(new InvalidOperationException("the UI queue is shutting down"));

        return done.Task;
    }

    /// <summary>The page's tab sections by <c>x:Name</c>, in the order the page lays them out.</summary>
    private static readonly string[] SettingsSectionNames =
    [
        "PosSection", "PurchasesSection", "CostSheetsSection", "GeneralSection", "DevicesSection",
        "BackupSection", "UpdatesSection", "LicenseSection", "UsersSection", "AuditSection",
    ];

    /// <summary>The culture the app formats with in <paramref name="language"/> (AppCulture).</summary>
    private static string CultureNameFor(string language) => AppCulture.For(language).Name;

    /// <summary>The decimal separator <paramref name="language"/> gets when none is chosen.</summary>
    private static string DecimalSeparatorFor(string language) =>
        AppCulture.For(language).NumberFormat.NumberDecimalSeparator;
}
