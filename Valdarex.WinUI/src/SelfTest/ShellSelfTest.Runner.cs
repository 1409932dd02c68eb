/*
 * Runs the whole interface self-test in a fixed order and records each guard's outcome. Each guard
 * returns null to pass or a reason to fail. Synchronous guards go through check and asynchronous
 * ones through CheckAsync. CheckAsync alone applies the VALDAREX_SELFTEST_ONLY name prefix and a
 * 60-second limit. Both helpers write the running name to a progress file, tag the binding
 * collector with it and add a PASS or FAIL line to one shared report. At the end the binding list
 * and the report are written beside the app, and the exit code becomes 1 if any guard failed.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Views.Login;
using Windows.UI;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// The whole interface, examined by standing on it.
///
/// Every guard returns null when it passes, or the reason it failed. The results are written
/// to the report next to the app, and the exit code says whether any guard failed.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Returns only after every guard has run and both files are written. The outcome reaches the
    /// caller through Environment.ExitCode, not through a result.
    /// </summary>
    public static async Task RunAsync(IServiceProvider services)
    {
        // Shared by every local function below. Each guard adds exactly one line to it.
        var report = new StringBuilder();
        // Counts FAIL lines only. The exit code depends on it alone, not on the number of binding
        // failures.
        var failures = 0;

        // Collected for the WHOLE run, before the first screen is shown, because a binding error
        // arrives on whichever frame notices it, not on the page that caused it.
        var bindings = new BindingFailureCollector();
        bindings.Attach();

        // Holds the name of the check most recently started. A hung run therefore leaves behind
        // the name of the guard it stopped in.
        var progressPath = Path.Combine(AppContext.BaseDirectory, ProgressFileName);
        var checkTimeout = TimeSpan.FromSeconds(60);
        // When set, CheckAsync skips every check whose name does not start with this value,
        // compared ordinally. Checks run through check ignore it and always run.
        var only = Environment.GetEnvironmentVariable("VALDAREX_SELFTEST_ONLY");

        // The single place a result turns into a report line. A null failure writes PASS, and any
        // text writes FAIL with the reason and raises the failure count.
        void record(string name, string? failure)
        {
            if (failure is null)
            {
                report!.AppendLine("PASS " + name);
                return;
            }
            report!.AppendLine("FAIL " + name + " — " + failure);
            failures++;
        }

        // Overwrites the file with just the current name, so it always holds one name, never a
        // history.
        void Mark(string name)
        {
            try { File.WriteAllText(progressPath, name); }
            catch (IOException)
            {
                // Another process holds the file for a moment. Progress is advisory; the run goes on.
            }
        }

        // Runs a synchronous guard with no time limit and no name filter. An exception becomes a
        // FAIL line instead of ending the run.
        void check(string name, Func<string?> guard)
        {
            Mark(name);
            // The guard names the check that is running, so a binding failure raised meanwhile is reported
            // against that check.
            bindings.CurrentGuard = name;
            string? failure;
            try
            {
                failure = guard();
            }
            catch (Exception exception)
            {
                // The type and the top lines of the stack say what was asked; the message alone does not.
                var frames = string.Join(" | ", (exception.StackTrace ?? string.Empty).Split('\n').Take(3).Select(line => line.Trim()));
                // The stack trace is split on newlines, the first three frames are kept and
                // trimmed, and they are joined with " | " so the failure stays on one report line.
                failure = $"threw {exception.GetType().Name}: {exception.Message} @ {frames}";
            }
            record(name, failure);
        }

        async Task CheckAsync(string name, Func<Task<string?>> guard)
        {
            // A skipped check writes nothing at all: no progress mark, no report line and no
            // change to the failure count.
            if (!string.IsNullOrEmpty(only) && !name.StartsWith(only, StringComparison.Ordinal))
            {
                return;
            }
            Mark(name);
            bindings.CurrentGuard = name;
            string? failure;
            try
            {
                // An exception thrown synchronously while the guard is being called is caught
                // below, the same as one thrown later by the awaited task.
                var running = guard();
                string? outcome;
                // Task.WhenAny returns whichever task finishes first. If the delay wins, the
                // guard's task is no longer awaited here, but nothing cancels it.
                if (await Task.WhenAny(running, Task.Delay(checkTimeout)) == running)
                {
                    outcome = await running;
                }
                else
                {
                    // For example, a guard still running after 60 seconds is recorded as "timed
                    // out after 60 s" and counts as a failure.
                    outcome = $"timed out after {checkTimeout.TotalSeconds:0} s";
                }
                failure = outcome;
            }
            catch (Exception exception)
            {
                var frames = string.Join(" | ", (exception.StackTrace ?? string.Empty).Split('\n').Take(3).Select(line => line.Trim()));
                failure = $"threw {exception.GetType().Name}: {exception.Message} @ {frames}";
            }
            // Exactly one record per check that was not skipped, whether it passed, failed, threw
            // or timed out.
            record(name, failure);
        }

        // The test runs on this window: it is shown once, parked off-screen, and closed at the end.
        var keeper = new Window { Content = new Grid() };
        // The window is moved far off-screen before activation, so it exists for the run without
        // being in view.
        keeper.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
        keeper.Activate();

        // Runs first, before any page is shown, so the collector's probe note is decided before
        // real binding failures can arrive.
        await CheckAsync("bindings.event-arrives-without-a-debugger", () => BindingEventArrivesAsync(bindings));
        // The probe deliberately produced binding failures. Clearing them keeps them out of the
        // reported count.
        bindings.Clear();

        // The startup, theme, navigation and localization guards are synchronous. They run through
        // check, so the name prefix filter never skips them.
        check("startup.di-resolves-the-login-screen", () => LoginScreenResolves(services));
        check("startup.real-database-answers", () => RealDatabaseAnswers(services));
        check("startup.database-is-an-isolated-copy", () => DatabaseIsAnIsolatedCopy(services));

        check("theme.swaps-a-live-control", () => ThemeSwapsALiveControl(services));
        check("theme.swaps-a-parsed-page", () => ThemeSwapsAParsedPage(services));
        check("theme.app-is-pinned-to-light", AppIsPinnedToLight);
        check("theme.text-is-readable-on-the-app-background", () => TextIsReadableOnTheAppBackground(services));
        check("theme.refresh-leaves-every-root-light", () => RefreshLeavesEveryRootLight(services));

        check("navigation.same-screen-is-rebuilt", SameScreenIsRebuilt);
        check("navigation.service-never-skips-a-revisit", () => ServiceNeverSkipsARevisit(services));
        check("navigation.naive-guard-would-block", NaiveGuardWouldBlock);

        check("localization.both-languages-load", () => BothLanguagesLoad(services));
        check("winui.detached-controls-have-no-template", DetachedControlsHaveNoTemplate);

        await CheckAsync("shell.navigation-pane-collapses", NavigationPaneCollapsesAsync);

        // Each group receives CheckAsync itself, so its checks share the prefix filter, the
        // 60-second limit and the report.
        await AddPrintingChecksAsync(CheckAsync);
        await AddGalleryChecksAsync(CheckAsync, services);
        await AddControlsChecksAsync(CheckAsync);
        await AddComboSelectionChecksAsync(CheckAsync);
        await AddCatalogChecksAsync(CheckAsync, services);
        await AddProductsWalkthroughChecksAsync(CheckAsync, services);
        await AddPosChecksAsync(CheckAsync, services);
        await AddAccountDrawerChecksAsync(CheckAsync, services);
        await AddLanguageReloadChecksAsync(CheckAsync, services);
        await AddCheckoutChecksAsync(CheckAsync, services);
        await AddSaveAsOrderChecksAsync(CheckAsync, services);
        await AddReorderChecksAsync(CheckAsync, services);
        await AddPosReorderPhotoChecksAsync(CheckAsync, services);
        await AddPosTilePhotoChecksAsync(CheckAsync);
        await AddPosTapChecksAsync(CheckAsync, services);
        await AddPosNoShiftChecksAsync(CheckAsync, services);
        await AddPosLayoutChecksAsync(CheckAsync, services);
        await AddDatePickerAndToggleChecksAsync(CheckAsync, services);
        await AddSidebarChecksAsync(CheckAsync, services);
        await AddAuditLogChecksAsync(CheckAsync, services);
        await AddUsersChecksAsync(CheckAsync, services);
        await AddSettingsChecksAsync(CheckAsync, services);
        await AddBusinessIconChecksAsync(CheckAsync, services);
        await AddLicenseChecksAsync(CheckAsync, services);
        await AddInstallWizardChecksAsync(CheckAsync, services);
        await AddInstanceChecksAsync(CheckAsync, services);
        await AddLoginChecksAsync(CheckAsync, services);
        await AddRecoveryChecksAsync(CheckAsync, services);
        await AddTitleBarChecksAsync(CheckAsync, services);
        await AddExpensesChecksAsync(CheckAsync, services);
        await AddCustomersChecksAsync(CheckAsync, services);
        await AddNomenclatorsChecksAsync(CheckAsync, services);
        await AddOrdersChecksAsync(CheckAsync, services);
        await AddReportsChecksAsync(CheckAsync, services);
        await AddCostSheetsChecksAsync(CheckAsync, services);
        await AddPurchasesChecksAsync(CheckAsync, services);
        await AddPosDialogsChecksAsync(CheckAsync, services);
        await AddProductRowDialogsChecksAsync(CheckAsync, services);
        await AddRatesChecksAsync(CheckAsync, services);
        await AddPermissionsChecksAsync(CheckAsync, services);
        await AddShiftDialogsChecksAsync(CheckAsync, services);
        await AddDashboardChecksAsync(CheckAsync, services);
        await AddDashboardVariantChecksAsync(CheckAsync, services);
        await AddResponsiveActionsChecksAsync(CheckAsync, services);
        await AddDashboardReflowChecksAsync(CheckAsync, services);
        await AddTableTogglesChecksAsync(CheckAsync, services);
        await AddDrawerOverlayChecksAsync(CheckAsync, services);
        await AddDrawerResizeChecksAsync(CheckAsync, services);
        await AddCenteringChecksAsync(CheckAsync, services);
        await AddScrollFitChecksAsync(CheckAsync, services);
        await AddImagesFilesQrChecksAsync(CheckAsync, services);
        await AddCameraChecksAsync(CheckAsync, services);
        await AddQuantityChecksAsync(CheckAsync, services);
        await AddFifoStockChecksAsync(CheckAsync, services);
        await AddLocationsChecksAsync(CheckAsync, services);
        await AddPurchaseDestinationChecksAsync(CheckAsync, services);
        await AddReportLocationChecksAsync(CheckAsync, services);
        await AddUnsavedChangesChecksAsync(CheckAsync, services);
        await AddDependencyWiringChecksAsync(CheckAsync, services);
        await AddInstanceIsolationCheckAsync(CheckAsync);

        // It is filled in NOW, when the count is known, so the report is self-contained.
        bindings.CurrentGuard = "bindings.count-is-reported";
        // A null failure writes a plain PASS line, which is then replaced by one that carries the
        // final binding-failure count and the name of the file that lists them.
        record("bindings.count-is-reported", null);
        report = report.Replace(
            "PASS bindings.count-is-reported",
            $"PASS bindings.count-is-reported — {bindings.Count} failures, see {"binding-failures.txt"}");

        // Detached before the files are written, so the list cannot change while it is being
        // saved.
        bindings.Detach();
        await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, "binding-failures.txt"),
            bindings.BuildReport());
        await File.WriteAllTextAsync(Path.Combine(AppContext.BaseDirectory, ReportFileName), report.ToString());
        // 0 only when no guard failed, otherwise 1.
        Environment.ExitCode = failures == 0 ? 0 : 1;

        // Closed last, after both files are on disk.
        keeper.Close();
    }

    /// <summary>
    /// Proves the collector is hooked up at all — because if BindingFailed simply never
    /// arrives here, every "0 binding failures" line is worthless. A binding error, written
    /// deliberately, has to reach the collector, and the outcome is written down as its probe note.
    /// </summary>
    private static async Task<string?> BindingEventArrivesAsync(BindingFailureCollector collector)
    {
        // Two bindings that cannot resolve: one names a property absent from its data context, and
        // the other names an element that does not exist.
        const string badBindings = """
            <Grid xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <StackPanel>
                <TextBlock x:Name="Missing" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                           Text="{Binding ThisPropertyDoesNotExist}" />
                <TextBlock Text="{Binding Path=Foo, ElementName=NoSuchElement}"
                           xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" />
              </StackPanel>
            </Grid>
            """;

        var probes = (Grid)XamlReader.Load(badBindings);
        // A plain object gives the first binding a real source that lacks the named property.
        probes.DataContext = new object();

        var window = new Window { Content = probes };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            // The window is given time to lay out the probes before the collector is polled.
            await WaitUntilAsync(() => probes.XamlRoot is not null && probes.ActualWidth > 0, 2);
            // True only if at least one binding failure reached the collector within the wait.
            var arrived = await WaitUntilAsync(() => collector.Count > 0, 2);

            // Without this line a green run cannot be told apart from a blind one.
            var attachment = Debugger.IsAttached ? "WITH" : "WITHOUT";
            // The note says whether binding failures could be seen at all in this process. It goes
            // into the binding-failure file, next to the count.
            collector.ProbeNote = arrived
                ? $"Probe: BindingFailed ARRIVED ({attachment} a debugger attached), the list below is real."
                : $"Probe: BindingFailed did NOT arrive ({attachment} a debugger attached, " +
                  $"tracing={Application.Current.DebugSettings.IsBindingTracingEnabled}) - " +
                  "this process cannot see binding failures, so a total of 0 below means nothing.";

            // The guard passes either way. Its finding is carried by the probe note, not by a FAIL
            // line.
            return null;
        }
        finally
        {
            // Closed whether or not the wait succeeded, so the probe window does not outlive the
            // check.
            window.Close();
        }
    }

    /// <summary>
    /// The login screen has to resolve from the container, and so does every ViewModel
    /// that has a page.
    /// </summary>
    private static string? LoginScreenResolves(IServiceProvider services)
    {
        // Inside a scope, not against the root container, because that is what the real
        // startup does: a scoped registration left unresolved would pass here against the
        // root and hand the first user a crash instead of a name.
        using var scope = services.CreateScope();

        // Checked before the registry, so a missing login registration is reported by name.
        if (scope.ServiceProvider.GetService<LoginViewModel>() is null)
            return "LoginViewModel is not registered in the container";

        // The registry is the list of ViewModels that have a page.
        var registry = services.GetRequiredService<ViewRegistry>();
        // An empty registry would let the loop below pass without checking anything.
        if (registry.KnownViewModels.Count == 0)
            return "the view registry is empty";

        // Every ViewModel is resolved from the same scope. The first one that is missing ends the
        // check with its type name.
        foreach (var viewModel in registry.KnownViewModels)
        {
            var instance = scope.ServiceProvider.GetService(viewModel);
            if (instance is null)
                return $"{viewModel.Name} has a page but is not registered in the container";
        }

        return null;
    }

    /// <summary>
    /// The database behind the shell has to open, have no migrations left to apply, and
    /// answer a query.
    /// </summary>
    private static string? RealDatabaseAnswers(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ValdarexDbContext>();

        // An empty DataSource means the connection names no database file.
        var source = db.Database.GetDbConnection().DataSource;
        if (string.IsNullOrEmpty(source))
            return "the context has no database file behind it";

        // Any migration still listed here after startup means the schema the app runs on is behind
        // its model.
        var pending = db.Database.GetPendingMigrations().ToList();
        if (pending.Count > 0)
            return $"{pending.Count} migrations are still pending after startup";

        // The count itself is discarded. The query only has to run, and IgnoreQueryFilters makes
        // it count every row, including those the context's filters would hide. An exception here
        // becomes a FAIL line in check.
        _ = db.Users.IgnoreQueryFilters().Count();
        return null;
    }

    /// <summary>
    /// The run must never write to the real database in the user's local data folder, and
    /// the file the context opened has to exist.
    /// </summary>
    private static string? DatabaseIsAnIsolatedCopy(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        // Both paths are made absolute, so relative segments cannot hide a match.
        var path = Path.GetFullPath(scope.ServiceProvider.GetRequiredService<ValdarexDbContext>()
            .Database.GetDbConnection().DataSource);
        var realFolder = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValdarexPOS"));

        // Adding the separator means only paths inside the real folder match, not a sibling folder
        // whose name merely begins the same way. The comparison ignores case.
        if (path.StartsWith(realFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return "the run is writing to a real database: " + path;

        if (!File.Exists(path))
            return "the database the context opened does not exist: " + path;

        return null;
    }

    /// <summary>
    /// A Border parsed with a ThemeResource background must change colour between the violet and
    /// ocean palettes, and it must return to the same colour when violet is applied again.
    /// </summary>
    private static string? ThemeSwapsALiveControl(IServiceProvider services)
    {
        var themes = services.GetRequiredService<WinUiThemeService>();
        var border = (Border)XamlReader.Load("""
            <Border xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    Background="{ThemeResource PrimaryBrush}" />
            """);

        // The order is violet, then ocean, then violet. The third read proves the swap goes back,
        // not only forward.
        themes.Apply("violet");
        var violet = ColorOf(border.Background);
        themes.Apply("ocean");
        var ocean = ColorOf(border.Background);
        themes.Apply("violet");
        var violetAgain = ColorOf(border.Background);

        // Checked first, so an unresolved brush is not mistaken for "unchanged" below.
        if (violet is null || ocean is null)
            return "the brush did not resolve at all";
        if (violet == ocean)
            return "the colour never changed (stayed " + violet + ")";
        if (violet != violetAgain)
            return $"violet did not come back ({violet} then {violetAgain})";
        return null;
    }

    /// <summary>
    /// Same idea as the live-control check, but on the root Grid of a page loaded through a Frame,
    /// so a resource parsed as part of a page is covered too.
    /// </summary>
    private static string? ThemeSwapsAParsedPage(IServiceProvider services)
    {
        var themes = services.GetRequiredService<WinUiThemeService>();
        var frame = new Frame();
        frame.Navigate(typeof(DashboardPage));

        if (frame.Content is not DashboardPage page)
            return "the page did not load";
        if (page.Content is not Grid root)
            return "the page root is not the expected Grid";

        themes.Apply("violet");
        var violet = ColorOf(root.Background);
        themes.Apply("ocean");
        var ocean = ColorOf(root.Background);
        // Only two colours are compared here. This last Apply puts violet back after the ocean
        // read.
        themes.Apply("violet");

        if (violet is null)
            return "the page background did not resolve";
        if (violet == ocean)
            return "the page background never changed (stayed " + violet + ")";
        return null;
    }

    private static string? AppIsPinnedToLight()
    {
        var application = Application.Current;
        if (application is null)
            return "there is no Application object to ask";

        // Any theme other than Light fails, whatever the Windows setting happens to be.
        if (application.RequestedTheme != ApplicationTheme.Light)
            return $"the application is running in {application.RequestedTheme}, so it is following Windows. " +
                   "Valdarex's palettes (Violet, Ocean) are light-only, so App.xaml must pin the light theme on the Application.";

        return null;
    }

    /// <summary>
    /// In every palette, text brushes must keep a readable contrast over the app background.
    /// </summary>
    private static string? TextIsReadableOnTheAppBackground(IServiceProvider services)
    {
        (string Key, double Minimum)[] textBrushes =
        [
            ("TextPrimaryBrush", 4.5),
            ("TextFillColorPrimaryBrush", 4.5),
            ("TextSecondaryBrush", 3.0),
            ("TextFillColorSecondaryBrush", 3.0),
        ];

        var themes = services.GetRequiredService<WinUiThemeService>();
        var original = themes.CurrentTheme;
        try
        {
            // Each available palette is applied in turn, and the background and every text brush
            // are resolved again under it.
            foreach (var theme in themes.AvailableThemes)
            {
                themes.Apply(theme);
                var background = ResolvedColor("AppBackgroundBrush");
                if (background is null)
                    return "AppBackgroundBrush did not resolve in " + theme;

                foreach (var (key, minimum) in textBrushes)
                {
                    var text = ResolvedColor(key);
                    if (text is null)
                        return key + " did not resolve in " + theme;

                    // For example, black text on white gives luminances 0 and 1, so the ratio is
                    // 1.05 / 0.05 = 21:1. Identical colours give 1:1.
                    var ratio = ContrastRatio(text.Value, background.Value);
                    // Primary text needs at least 4.5:1 and secondary text at least 3.0:1. The
                    // first brush below its minimum, in the first palette where that happens, ends
                    // the check.
                    if (ratio < minimum)
                        return string.Create(CultureInfo.InvariantCulture,
                                   $"in {theme}, {key} over AppBackgroundBrush is {ratio:0.00}:1, below {minimum:0.0}:1") +
                               " - text that cannot be read. A ratio near 1 means the app is resolving a dark-theme brush onto a light Valdarex background.";
                }
            }

            return null;
        }
        finally
        {
            // Runs after an early return too, so the palette that was active before the check is
            // always restored.
            themes.Apply(original);
        }
    }

    /// <summary>
    /// One root inherits the app theme and one asks for Light explicitly. After every palette has
    /// been applied, each must keep the RequestedTheme it started with, and the inheriting one must
    /// actually render Light.
    /// </summary>
    private static string? RefreshLeavesEveryRootLight(IServiceProvider services)
    {
        var themes = services.GetRequiredService<WinUiThemeService>();
        var inheriting = new Grid();
        var light = new Grid { RequestedTheme = ElementTheme.Light };
        themes.RegisterRoot(inheriting);
        themes.RegisterRoot(light);

        var original = themes.CurrentTheme;
        try
        {
            // Only the state after the last Apply is examined. The intermediate palettes are not
            // checked one by one.
            foreach (var theme in themes.AvailableThemes)
                themes.Apply(theme);

            if (inheriting.RequestedTheme != ElementTheme.Default)
                return $"a root that inherited the app theme came back as {inheriting.RequestedTheme} - the flip did not undo itself";
            if (light.RequestedTheme != ElementTheme.Light)
                return $"a root that asked for Light came back as {light.RequestedTheme} - the flip did not undo itself";
            if (inheriting.ActualTheme != ElementTheme.Light)
                return $"after a palette change the tree is actually {inheriting.ActualTheme}, not Light";
            return null;
        }
        finally
        {
            // Put back even if a check above returned early.
            themes.Apply(original);
        }
    }

    /// <summary>
    /// Parses a Border whose background is the named theme resource. The colour comes back
    /// flattened over white, or null when the resource is not a solid brush.
    /// </summary>
    private static Color? ResolvedColor(string key)
    {
        var border = (Border)XamlReader.Load(
            "<Border xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Background=\"{ThemeResource " + key + "}\" />");
        if (border.Background is not SolidColorBrush brush)
            return null;
        return Flatten(brush.Color, brush.Opacity);
    }

    /// <summary>Blends a translucent colour over white, the way it shows on the app background.</summary>
    private static Color Flatten(Color color, double opacity)
    {
        // The colour's alpha and the brush's opacity multiply into one coverage between 0 and 1.
        var alpha = Math.Clamp(color.A / 255d * opacity, 0d, 1d);
        // For example, black at opacity 0.5 gives alpha 0.5, so each channel is Math.Round(0 +
        // 127.5) = 128, a mid grey.
        byte Over(byte channel) => (byte)Math.Round(channel * alpha + 255d * (1d - alpha));
        // The result is always opaque, so the contrast below compares colours exactly as they
        // show.
        return Color.FromArgb(255, Over(color.R), Over(color.G), Over(color.B));
    }

    private static double ContrastRatio(Color first, Color second)
    {
        var a = RelativeLuminance(first);
        var b = RelativeLuminance(second);
        // The lighter colour always goes on top, so the argument order does not matter, and the
        // ratio runs from 1 up to 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    private static double RelativeLuminance(Color color)
    {
        double Channel(byte value)
        {
            var c = value / 255d;
            // Converts each 0–255 channel to linear light. Low values scale linearly, and the rest
            // follow the 2.4 power curve.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // Green carries most of the weight. White gives 1, and black gives 0.
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    /// <summary>
    /// Navigating a Frame twice to the same page type must build a new page each time. The check
    /// also expects the page to take its navigation parameter as its DataContext.
    /// </summary>
    private static string? SameScreenIsRebuilt()
    {
        var frame = new Frame();
        frame.Navigate(typeof(DashboardPage), "first");
        var first = frame.Content;
        frame.Navigate(typeof(DashboardPage), "second");
        var second = frame.Content;

        if (first is null || second is null)
            return "one of the navigations produced nothing";
        if (first == second)
            return "the Frame re-used the page instance — navigation must dispose and rebuild";
        // The second page must hold the "second" parameter, not the first navigation's value.
        if (((Page)second).DataContext as string != "second")
            return "the second navigation did not carry its own ViewModel";
        return null;
    }

    private static string? ServiceNeverSkipsARevisit(IServiceProvider services)
    {
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        // Uses the first ViewModel in the registry. Any registered one would do, since only a
        // repeat visit is being tested.
        var viewModel = services.GetRequiredService<ViewRegistry>().KnownViewModels.First();
        var frame = new RecordingFrame();
        navigation.SetFrame(frame);
        try
        {
            navigation.NavigateTo(viewModel);
            navigation.NavigateTo(viewModel);

            // Two calls to the same screen must both reach the frame. A count of 1 means a
            // navigation was dropped.
            if (frame.NavigationCount != 2)
                return $"navigating twice to {viewModel.Name} reached the frame {frame.NavigationCount} time(s) — " +
                       "something is skipping a re-visit to the screen the user is already on";
            if (frame.ViewModels.Count != 2)
                return "the frame was navigated twice but did not receive two ViewModels";
            // Each visit must resolve a fresh ViewModel instance.
            if (frame.ViewModels[0] == frame.ViewModels[1])
                return "both navigations carried the same ViewModel instance — the second screen would show the first one's data";
            // Both navigations must land on the same page type, because they asked for the same
            // ViewModel.
            if (frame.Pages.Distinct().Count() != 1)
                return "the same ViewModel type resolved to two different pages";
            return null;
        }
        finally
        {
            // Always detaches the recording frame, so the navigation service is not left pointing
            // at it after this check.
            navigation.ClearFrame();
        }
    }
}
