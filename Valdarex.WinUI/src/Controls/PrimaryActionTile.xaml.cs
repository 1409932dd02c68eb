/*
 * Holds the tile's title, subtitle, glyph and command as dependency properties for the control's
 * markup to show and run. It has no logic of its own beyond loading that markup.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The dashboard's large action tile (new sale): a glyph, a title and a subtitle on one button.
/// </summary>
public sealed partial class PrimaryActionTile : UserControl
{
    /// <summary>
    /// Loads the control's markup. The properties below keep their registered defaults until set.
    /// </summary>
    public PrimaryActionTile() => InitializeComponent();

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PrimaryActionTile), new PropertyMetadata(string.Empty));

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(PrimaryActionTile), new PropertyMetadata(string.Empty));

    /// <summary>The icon above the title.</summary>
    public object? Glyph
    {
        get => (object?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>
    /// Typed as object with a null default, so the glyph may be any content, or nothing.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(object), typeof(PrimaryActionTile), new PropertyMetadata(null));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// Defaults to null; the tile's button has no command until one is set.
    /// </summary>
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(PrimaryActionTile), new PropertyMetadata(null));
}
