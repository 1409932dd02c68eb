/*
 * Shows a window with a title, a print button and a status text. Each click, or a single immediate
 * run under `--auto`, builds a new XamlPrintJob, registers it and opens the print UI. The
 * collected log lines then go to the status text and to the report file. The `job` variable is
 * shared by the click handler and the window's Closed handler, so every run disposes the job
 * before it and closing the window disposes the last one. The printed content comes from
 * BuildTestPages, which builds one page sized from the printer's page description.
 */
using Valdarex.WinUI.Services.Printing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.Printing;
using WinRT.Interop;

namespace Valdarex.WinUI.SelfTest;

/// Print smoke test behind a hidden switch. It puts a window on screen, runs
/// the stock Windows print UI for one test page, and says afterwards what
/// happened, both on screen and in a report file beside the executable.
public static class PrintSmokeTest
{
    public const string Switch = "--print-test";

    public const string ReportFileName = "print-test-report.txt";

    public const string AutoSwitch = "--auto";

    /// <summary>
    /// The match ignores case, and a null command line counts as not requested.
    /// </summary>
    public static bool IsRequested(IEnumerable<string> commandLine)
        => commandLine is not null && commandLine.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));

    // With `--auto` the test page is requested at once and the run ends on its own.
    private static bool IsAuto(IEnumerable<string> commandLine)
        => commandLine is not null && commandLine.Any(a => string.Equals(a, AutoSwitch, StringComparison.OrdinalIgnoreCase));

    public static void Run()
    {
        Grid root = new() { Padding = new Thickness(32), RowSpacing = 16 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The third row is star-sized, so a long status log gets all the remaining height.
        root.RowDefinitions.Add(new RowDefinition());

        TextBlock title = new()
        {
            Text = "Valdarex POS — print smoke test (unpackaged WinUI 3)",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(title, 0);

        Button button = new() { Content = "Print one test page", Padding = new Thickness(24, 12, 24, 12) };
        Grid.SetRow(button, 1);

        // The support check runs while the window is built, so the result is visible before any
        // click.
        TextBlock status = new()
        {
            Text = "PrintManager.IsSupported() = " + SafeIsSupported(),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        Grid.SetRow(status, 2);

        root.Children.Add(title);
        root.Children.Add(button);
        root.Children.Add(status);

        Window window = new() { Content = root, Title = "Valdarex print smoke test" };
        PrintPageHost pageHost = new(root);
        // The job is tied to this window through its native handle.
        nint handle = WindowNative.GetWindowHandle(window);
        XamlPrintJob? job = null;

        button.Click += async (_, _) => await RunAsync();
        window.Closed += (_, _) => job?.Dispose();
        window.Activate();

        // The switch is read from Environment.GetCommandLineArgs, not from the sequence passed to
        // IsRequested.
        if (!IsAuto(Environment.GetCommandLineArgs()))
        {
            return;
        }

        // The process exits eight seconds after the print UI is requested.
        _ = Task.Run(async () =>
        {
            // The exit happens whether or not the dialog was answered, and the exit code is always
            // zero.
            await Task.Delay(TimeSpan.FromSeconds(8));
            Environment.Exit(0);
        });
        // Not awaited, so Run returns while the print UI is still pending.
        _ = RunAsync();
        return;

        async Task RunAsync()
        {
            // Disabling the button prevents a second job from starting mid-run; finally re-enables
            // it.
            button.IsEnabled = false;
            List<string> log = ["IsSupported=" + SafeIsSupported()];

            try
            {
                // The previous job is disposed before being replaced, so only one registration is
                // live at a time.
                job?.Dispose();
                job = new XamlPrintJob(handle, pageHost, "Valdarex POS — test page", BuildTestPages);
                job.Register();
                log.Add($"registered={job.IsRegistered}");

                await job.ShowPrintUIAsync();
                log.Add("ShowPrintUIForWindowAsync returned without throwing");
                // Completion can be null, and the placeholder text records that case.
                log.Add("completion=" + (job.Completion?.ToString() ?? "(dialog still open or dismissed without a task)"));
            }
            catch (Exception ex)
            {
                log.Add("THREW " + ex.GetType().FullName + ": " + ex.Message);
                log.Add(ex.ToString());
            }
            finally
            {
                // Because this is in finally, a throwing run still updates the screen and writes
                // the report.
                status.Text = string.Join(Environment.NewLine, log);
                button.IsEnabled = true;
                Write(log);
            }
        }
    }

    /// <summary>
    /// Turns any exception into text, so a failing support check cannot stop the window or the log.
    /// </summary>
    private static string SafeIsSupported()
    {
        try
        {
            return XamlPrintJob.IsSupported().ToString();
        }
        catch (Exception ex)
        {
            return "threw " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    private static void Write(IEnumerable<string> lines)
    {
        try
        {
            // The report is overwritten on every run.
            File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, ReportFileName), lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The log on screen is the fallback; a second failure proves nothing.
        }
    }

    /// <c>ImageableRect</c> sets the margin, <c>PageSize</c> the page.
    internal static IReadOnlyList<UIElement> BuildTestPages(PrintPageDescription description)
    {
        // The margin is half the horizontal gap between page and printable area, with a floor of
        // 24. For example, a page 816 wide with a printable width of 720 gives 48, and equal
        // widths give 0, which becomes 24.
        double margin = Math.Max(24, (description.PageSize.Width - description.ImageableRect.Width) / 2);

        StackPanel panel = new() { Spacing = 10 };
        panel.Children.Add(Line("Valdarex POS", 28, FontWeights.Bold));
        panel.Children.Add(Line("Hoja de prueba de impresión", 16, FontWeights.SemiBold));
        panel.Children.Add(Line(DateTimeOffset.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture), 14, FontWeights.Normal));
        panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Microsoft.UI.Colors.Black), Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(Line("Si estás leyendo esto en papel, el host WinUI 3 sin empaquetar imprime a través de PrintManager. Eso es lo que la Fase 3 tenía que demostrar antes de portar los seis documentos.", 14, FontWeights.Normal));
        // Invariant culture keeps the size figures in one fixed format whatever the machine's
        // culture is.
        panel.Children.Add(Line(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"Página: {description.PageSize.Width:0} x {description.PageSize.Height:0} " +
                                $"· área imprimible: {description.ImageableRect.Width:0} x {description.ImageableRect.Height:0}"), 12, FontWeights.Normal));

        // One page is returned: a white border the exact size of the page, padded by the margin.
        return [new Border
        {
            Width = description.PageSize.Width,
            Height = description.PageSize.Height,
            Padding = new Thickness(margin),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            Child = panel,
        }];
    }

    /// <summary>
    /// The foreground is set black explicitly, so the text shows on the white page whatever brush
    /// the window would otherwise apply.
    /// </summary>
    private static TextBlock Line(string text, double size, Windows.UI.Text.FontWeight weight)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
        };
}
