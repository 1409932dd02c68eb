using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A tab of a settings-style strip: a plain button that shows whether it is the active tab.
/// </summary>
public sealed class SettingsTabButton : Button
{
    public SettingsTabButton()
    {
        ApplyActive();
    }

    /// <summary>Marks the tab the page is showing.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(SettingsTabButton), new PropertyMetadata(false, (d, _) => ((SettingsTabButton)d).ApplyActive()));

    /// <summary>The tab's text, shown as its content.</summary>
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(SettingsTabButton), new PropertyMetadata(string.Empty, (d, e) => ((SettingsTabButton)d).Content = e.NewValue));

    /// <summary>The id of the tab this button opens.</summary>
    public string TabId
    {
        get => (string)GetValue(TabIdProperty);
        set => SetValue(TabIdProperty, value);
    }

    public static readonly DependencyProperty TabIdProperty =
        DependencyProperty.Register(nameof(TabId), typeof(string), typeof(SettingsTabButton), new PropertyMetadata(string.Empty));

    private void ApplyActive()
    {
        var resources = Application.Current.Resources;
        Background = IsActive ? (Brush)resources["PrimaryLightBrush"] : new SolidColorBrush(Colors.Transparent);
        Foreground = (Brush)resources[IsActive ? "PrimaryBrush" : "TextSecondaryBrush"];
        FontWeight = IsActive ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
