using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A tab of a settings-style strip: a plain button that shows whether it is the active tab and,
/// when its section has gaps, how many.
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
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(SettingsTabButton), new PropertyMetadata(string.Empty, (d, _) => ((SettingsTabButton)d).ApplyContent()));

    /// <summary>How many gaps the tab's section has; above zero it shows as a badge beside the label.</summary>
    public int Badge
    {
        get => (int)GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(int), typeof(SettingsTabButton), new PropertyMetadata(0, (d, _) => ((SettingsTabButton)d).ApplyContent()));

    /// <summary>Something the section needs is missing: the badge shows red.</summary>
    public bool BadgeIsMissing
    {
        get => (bool)GetValue(BadgeIsMissingProperty);
        set => SetValue(BadgeIsMissingProperty, value);
    }

    public static readonly DependencyProperty BadgeIsMissingProperty =
        DependencyProperty.Register(nameof(BadgeIsMissing), typeof(bool), typeof(SettingsTabButton), new PropertyMetadata(false, (d, _) => ((SettingsTabButton)d).ApplyContent()));

    /// <summary>The id of the tab this button opens.</summary>
    public string TabId
    {
        get => (string)GetValue(TabIdProperty);
        set => SetValue(TabIdProperty, value);
    }

    public static readonly DependencyProperty TabIdProperty =
        DependencyProperty.Register(nameof(TabId), typeof(string), typeof(SettingsTabButton), new PropertyMetadata(string.Empty));

    private void ApplyContent()
    {
        if (Badge <= 0)
        {
            Content = Label;
            return;
        }

        var resources = Application.Current.Resources;
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = (Brush)resources[BadgeIsMissing ? "DangerLightBrush" : "WarningLightBrush"],
            Child = new TextBlock
            {
                FontSize = 11,
                Text = Badge.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Foreground = (Brush)resources[BadgeIsMissing ? "DangerBrush" : "WarningDarkBrush"],
            },
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock { Text = Label, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(badge);
        Content = content;
    }

    private void ApplyActive()
    {
        var resources = Application.Current.Resources;
        Background = IsActive ? (Brush)resources["PrimaryLightBrush"] : new SolidColorBrush(Colors.Transparent);
        Foreground = (Brush)resources[IsActive ? "PrimaryBrush" : "TextSecondaryBrush"];
        FontWeight = IsActive ? FontWeights.SemiBold : FontWeights.Normal;
    }
}
