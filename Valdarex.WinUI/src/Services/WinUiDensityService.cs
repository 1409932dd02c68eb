/*
 * Switches the spacing of every control between the roomy default and the compact sizing WinUI
 * ships (Microsoft.UI.Xaml/DensityStyles/Compact.xaml). The device keeps the choice as
 * "comfortable" or "compact"; Apply merges or removes the compact dictionary in the application
 * resources, and the theme service's roots are refreshed so open windows pick it up.
 */
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.Services;

public sealed class WinUiDensityService
{
    private const string Comfortable = "comfortable";
    private const string Compact = "compact";
    private static readonly Uri CompactSource = new("ms-appx:///Microsoft.UI.Xaml/DensityStyles/Compact.xaml");

    private readonly WinUiThemeService _theme;
    private ResourceDictionary? _compact;

    public WinUiDensityService(WinUiThemeService theme) => _theme = theme;

    public string CurrentDensity { get; private set; } = Comfortable;

    public IReadOnlyList<string> AvailableDensities { get; } = [Comfortable, Compact];

    /// <summary>Applies <paramref name="density"/>; an unknown or empty value means comfortable.</summary>
    public void Apply(string density)
    {
        var compact = string.Equals(density, Compact, StringComparison.OrdinalIgnoreCase);
        var merged = Application.Current?.Resources?.MergedDictionaries;
        // Without a running application there is nothing to change.
        if (merged is null)
        {
            return;
        }

        if (compact && _compact is null)
        {
            _compact = new ResourceDictionary { Source = CompactSource };
            merged.Add(_compact);
        }
        else if (!compact && _compact is not null)
        {
            merged.Remove(_compact);
            _compact = null;
        }

        CurrentDensity = compact ? Compact : Comfortable;
        _theme.RefreshResourceResolution();
    }
}
