using System.Linq;
using Microsoft.UI.Xaml;

using Valdarex.Ui.Core.Services;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Services;

/// <summary>
/// WinUI's implementation of <see cref="IThemeService"/>. Copies the selected
/// theme's <see cref="ResourceDictionary"/> into a single merged palette
/// dictionary and then refreshes every registered root.
/// </summary>
public sealed class WinUiThemeService : IThemeService
{
    private const string DefaultTheme = "violet";

    private ResourceDictionary? _palette;

    private readonly List<WeakReference<FrameworkElement>> _roots = new();

    private static readonly Dictionary<string, string> ThemeSources = new(StringComparer.OrdinalIgnoreCase)
    {
        ["violet"] = "ms-appx:///Themes/Theme.Violet.xaml",
        ["ocean"]  = "ms-appx:///Themes/Theme.Ocean.xaml",
    };

    public string CurrentTheme { get; private set; } = DefaultTheme;

    public IReadOnlyList<string> AvailableThemes { get; } = [.. ThemeSources.Keys];

    public void RegisterRoot(FrameworkElement root)
    {
        ArgumentNullException.ThrowIfNull(root);

        _roots.RemoveAll(r => !r.TryGetTarget(out _));
        _roots.Add(new WeakReference<FrameworkElement>(root));
    }

    public XamlRoot? ActiveXamlRoot()
    {
        _roots.RemoveAll(r => !r.TryGetTarget(out _));

        // Most recently registered root wins.
        for (var i = _roots.Count - 1; i >= 0; i--)
        {
            if (_roots[i].TryGetTarget(out var root) && root.XamlRoot is not null)
                return root.XamlRoot;
        }

        return null;
    }

    public void Apply(string themeKey)
    {
        if (string.IsNullOrWhiteSpace(themeKey) || !ThemeSources.ContainsKey(themeKey))
            themeKey = DefaultTheme;

        var live = EnsurePalette();
        if (live is null) return;

        var fresh = new ResourceDictionary { Source = new Uri(ThemeSources[themeKey]) };

        CopyInto(live, fresh);

        // Values already resolved by the UI keep their old state until the
        // roots' RequestedTheme is toggled, which forces a fresh resolution.
        RefreshRoots();

        CurrentTheme = themeKey.ToLowerInvariant();
        ThemeApplied?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ThemeApplied;

    /// <summary>
    /// Finds (and keeps a hold of) the single <see cref="ResourceDictionary"/>
    /// the theme is copied into, merging a fresh one into the application's
    /// resources the first time round. Null when the application has no
    /// merged dictionaries to add it to.
    /// </summary>
    private ResourceDictionary? EnsurePalette()
    {
        var merged = Application.Current?.Resources?.MergedDictionaries;
        if (merged is null) return null;

        if (_palette is not null) return _palette;

        _palette = new ResourceDictionary();
        merged.Add(_palette);

        return _palette;
    }

    /// <summary>
    /// Copies every entry of <paramref name="incoming"/> into <paramref name="live"/>.
    /// An existing <see cref="SolidColorBrush"/> gets its colour and opacity
    /// updated, and an existing <see cref="LinearGradientBrush"/> with the same
    /// number of stops gets each stop's colour and offset updated, so anything
    /// already holding those brushes sees the change. Any other value is
    /// replaced wholesale.
    /// </summary>
    private static void CopyInto(ResourceDictionary live, ResourceDictionary incoming)
    {
        foreach (var pair in incoming)
        {
            if (!live.ContainsKey(pair.Key))
            {
                live[pair.Key] = pair.Value;
                continue;
            }

            var existing = live[pair.Key];

            if (existing is SolidColorBrush liveSolid && pair.Value is SolidColorBrush freshSolid)
            {
                liveSolid.Color   = freshSolid.Color;
                liveSolid.Opacity = freshSolid.Opacity;
                continue;
            }

            if (existing is LinearGradientBrush liveGradient
                && pair.Value is LinearGradientBrush freshGradient
                && liveGradient.GradientStops.Count == freshGradient.GradientStops.Count)
            {
                for (var i = 0; i < liveGradient.GradientStops.Count; i++)
                {
                    liveGradient.GradientStops[i].Color  = freshGradient.GradientStops[i].Color;
                    liveGradient.GradientStops[i].Offset = freshGradient.GradientStops[i].Offset;
                }

                continue;
            }

            live[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Same refresh <see cref="Apply"/> ends with, without the resource copy:
    /// toggles every registered root's <see cref="FrameworkElement.RequestedTheme"/>
    /// to force the tree to resolve its resources again.
    /// </summary>
    public void RefreshResourceResolution() => RefreshRoots();


    private void RefreshRoots()
    {
        _roots.RemoveAll(r => !r.TryGetTarget(out _));

        foreach (var r in _roots)
        {
            if (r.TryGetTarget(out var root))
            {
                var current = root.RequestedTheme;
                root.RequestedTheme = current == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
                root.RequestedTheme = current;
            }
        }
    }
}
