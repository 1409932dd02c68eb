/*
 * The icon every window shows in its title bar and on the taskbar: the business's own icon when it
 * has one, otherwise the application's. Configure is called once at start-up with the provider;
 * each window is then handed to Apply and follows later icon changes until it closes.
 */
using Valdarex.Ui.Core.Services.Branding;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.Shell;

public static class WindowIcon
{
    /// <summary>Where the icon is read from; null until start-up configures it.</summary>
    public static IAppIconProvider? Provider { get; private set; }

    public static void Configure(IAppIconProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        Provider = provider;
    }

    /// <summary>
    /// Shows the current icon on <paramref name="window"/> and keeps it current while the window
    /// is open. Without a provider, or without an icon file, the window keeps the executable's own.
    /// </summary>
    public static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        var provider = Provider;
        if (provider is null)
        {
            return;
        }

        SetIcon(window, provider);

        // The provider can raise the change from any thread; the window is touched on its own.
        EventHandler onChanged = (_, _) => window.DispatcherQueue.TryEnqueue(() => SetIcon(window, provider));
        provider.IconChanged += onChanged;
        window.Closed += (_, _) => provider.IconChanged -= onChanged;
    }

    private static void SetIcon(Window window, IAppIconProvider provider)
    {
        var path = provider.CurrentIconPath;
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            window.AppWindow.SetIcon(path);
        }
    }
}
