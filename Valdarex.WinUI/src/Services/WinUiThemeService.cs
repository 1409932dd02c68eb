/*
 * Switches colour themes at runtime by keeping one palette dictionary merged into the application
 * resources and overwriting its contents from a theme file. RegisterRoot collects window roots as
 * weak references. Apply loads the theme file, copies it into the palette, then toggles each live
 * root's requested theme so ThemeResource lookups resolve again, and finally raises ThemeApplied.
 * The first Apply fills the empty palette outright; later calls change the brushes already in it.
 */
using Valdarex.Ui.Core.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Services;

/// <summary>
/// The WinUI 3 theme service. A single palette dictionary is attached to
/// Application.Resources once, and a switch copies the incoming palette's brush
/// colours INTO the brush objects the application is already using. The objects stay
/// put, so every style, control template and binding that captured a brush reference
/// keeps pointing at a brush whose colour just changed.
/// </summary>
public sealed class WinUiThemeService : IThemeService
{
    private const string DefaultTheme = "violet";

    /// <summary>
    /// Lookups ignore case, so "Ocean" and "ocean" pick the same file.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ThemeSources =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["violet"] = "ms-appx:///Themes/Theme.Violet.xaml",
            ["ocean"] = "ms-appx:///Themes/Theme.Ocean.xaml"
        };

    /// <summary>
    /// Weak references let closed windows be collected; dead entries are pruned on every register,
    /// lookup and refresh.
    /// </summary>
    private readonly List<WeakReference<FrameworkElement>> _roots = new();
    private ResourceDictionary? _palette;

    public string CurrentTheme { get; private set; } = DefaultTheme;

    public IReadOnlyList<string> AvailableThemes { get; } = ThemeSources.Keys.ToArray();

    public void RegisterRoot(FrameworkElement root)
    {
        ArgumentNullException.ThrowIfNull(root);
        _roots.RemoveAll(r => !r.TryGetTarget(out _));
        _roots.Add(new WeakReference<FrameworkElement>(root));
    }

    /// <inheritdoc />
    /// <remarks>
    /// Walks the live roots newest first and answers with the first one that has a
    /// <see cref="XamlRoot"/>.
    /// </remarks>
    public XamlRoot? ActiveXamlRoot()
    {
        _roots.RemoveAll(r => !r.TryGetTarget(out _));

        for (var i = _roots.Count - 1; i >= 0; i--)
        {
            if (_roots[i].TryGetTarget(out var root) && root.XamlRoot is not null)
            {
                return root.XamlRoot;
            }
        }

        return null;
    }

    public void Apply(string themeKey)
    {
        if (string.IsNullOrWhiteSpace(themeKey) || !ThemeSources.ContainsKey(themeKey))
        {
            // An empty or unknown key falls back to violet instead of throwing.
            themeKey = DefaultTheme;
        }

        var live = EnsurePalette();
        // Without a running Application there is nowhere to attach the palette, so the call
        // returns without changing CurrentTheme or raising ThemeApplied.
        if (live is null)
        {
            return;
        }

        var incoming = new ResourceDictionary { Source = new Uri(ThemeSources[themeKey]) };
        CopyInto(live, incoming);
        RefreshRoots();

        // Stored lowercased because the lookup ignored case: Apply("Ocean") records "ocean".
        CurrentTheme = themeKey.ToLowerInvariant();
        ThemeApplied?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ThemeApplied;

    private ResourceDictionary? EnsurePalette()
    {
        var merged = Application.Current?.Resources?.MergedDictionaries;
        if (merged is null)
        {
            return null;
        }

        if (_palette is not null)
        {
            return _palette;
        }

        // Created and merged once; later calls return the same dictionary, so styles keep
        // referencing its brushes.
        _palette = new ResourceDictionary();
        merged.Add(_palette);
        return _palette;
    }

    /// <summary>
    /// Writes <paramref name="incoming"/> over <paramref name="live"/>. A brush the
    /// live dictionary already holds is mutated in place so every reference to it
    /// updates; only a key the application did not define is added outright.
    /// </summary>
    private static void CopyInto(ResourceDictionary live, ResourceDictionary incoming)
    {
        foreach (var entry in incoming)
        {
            if (!live.ContainsKey(entry.Key))
            {
                live[entry.Key] = entry.Value;
                continue;
            }

            if (live[entry.Key] is SolidColorBrush solid && entry.Value is SolidColorBrush source)
            {
                solid.Color = source.Color;
                solid.Opacity = source.Opacity;
                continue;
            }

            // Stops are matched by index, so a sample with a different stop count cannot be copied
            // stop by stop and falls through to outright replacement below.
            if (live[entry.Key] is LinearGradientBrush gradient &&
                entry.Value is LinearGradientBrush sample &&
                gradient.GradientStops.Count == sample.GradientStops.Count)
            {
                for (var i = 0; i < gradient.GradientStops.Count; i++)
                {
                    gradient.GradientStops[i].Color = sample.GradientStops[i].Color;
                    gradient.GradientStops[i].Offset = sample.GradientStops[i].Offset;
                }
                continue;
            }

            // Other values are replaced outright; the refresh that Apply runs afterwards is what
            // makes ThemeResource references pick up the new object.
            live[entry.Key] = entry.Value;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Toggling <see cref="FrameworkElement.RequestedTheme"/> off and back on every live
    /// root makes WinUI re-resolve each <c>ThemeResource</c> against the live tree.
    /// </remarks>
    public void RefreshResourceResolution() => RefreshRoots();

    private void RefreshRoots()
    {
        _roots.RemoveAll(r => !r.TryGetTarget(out _));
        foreach (var weakReference in _roots)
        {
            if (!weakReference.TryGetTarget(out var root))
            {
                continue;
            }

            var requested = root.RequestedTheme;
            // Setting a different theme first makes the second assignment a real change; assigning
            // the same value on its own would change nothing.
            root.RequestedTheme = requested == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
            root.RequestedTheme = requested;
        }
    }
}
