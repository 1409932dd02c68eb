using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>An "i" glyph whose tooltip explains the field beside it; with no text it shows no tooltip.</summary>
public sealed partial class InfoIcon : UserControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(InfoIcon),
        new PropertyMetadata(string.Empty, (d, e) => ((InfoIcon)d).ShowText((string?)e.NewValue)));

    private readonly FontIcon _glyph = new() { Glyph = "\uE946", FontSize = 14 };

    public InfoIcon()
    {
        Content = _glyph;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void ShowText(string? text) =>
        ToolTipService.SetToolTip(_glyph, string.IsNullOrEmpty(text) ? null : text);
}
