/*
 * The title every window carries: the application's name, followed by the instance's name when
 * this install runs more than one business. Configure is called once at start-up; each window is
 * then handed to Apply and follows a rename of its instance until it closes.
 */
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Localization;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.Shell;

public static class WindowTitles
{
    private const string AppNameKey = "Str_App_Name";

    private static IInstanceService? _instances;

    public static void Configure(IInstanceService instances)
    {
        ArgumentNullException.ThrowIfNull(instances);
        _instances = instances;
    }

    /// <summary>The title for the running instance, in the current language.</summary>
    public static string For(ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        var appName = localization.Get(AppNameKey);
        return _instances?.WindowTitle(appName) ?? appName;
    }

    /// <summary>Titles <paramref name="window"/> now and again whenever the instances change.</summary>
    public static void Apply(Window window, ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(localization);

        window.Title = For(localization);

        var instances = _instances;
        if (instances is null)
        {
            return;
        }

        EventHandler onChanged = (_, _) => window.DispatcherQueue.TryEnqueue(() => window.Title = For(localization));
        instances.Changed += onChanged;
        window.Closed += (_, _) => instances.Changed -= onChanged;
    }
}
