/*
 * Declares the bindable parts of a label-and-value row whose layout lives in XAML, plus two
 * helpers that turn its flags into a bottom border and a value font. The separator is drawn only
 * when ShowSeparator is on and IsLastRow is off. The value uses the app's mono font only when
 * IsMono is set.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A label over a value, with an optional accessory (a copy button, say) on the right and a separator line under it.
/// </summary>
public sealed partial class KeyValueRow : UserControl
{
    public KeyValueRow() => InitializeComponent();

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(KeyValueRow), new PropertyMetadata(string.Empty));

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(KeyValueRow), new PropertyMetadata(string.Empty));

    /// <summary>What sits to the right of the value.</summary>
    public object? ValueAccessory
    {
        get => (object?)GetValue(ValueAccessoryProperty);
        set => SetValue(ValueAccessoryProperty, value);
    }

    public static readonly DependencyProperty ValueAccessoryProperty =
        DependencyProperty.Register(nameof(ValueAccessory), typeof(object), typeof(KeyValueRow), new PropertyMetadata(null));

    /// <summary>Shows the value in the monospaced font (ids, codes).</summary>
    public bool IsMono
    {
        get => (bool)GetValue(IsMonoProperty);
        set => SetValue(IsMonoProperty, value);
    }

    public static readonly DependencyProperty IsMonoProperty =
        DependencyProperty.Register(nameof(IsMono), typeof(bool), typeof(KeyValueRow), new PropertyMetadata(false));

    public bool ShowSeparator
    {
        get => (bool)GetValue(ShowSeparatorProperty);
        set => SetValue(ShowSeparatorProperty, value);
    }

    /// <summary>
    /// Defaults to true, so rows draw separators unless a group turns them off or marks its last
    /// row.
    /// </summary>
    public static readonly DependencyProperty ShowSeparatorProperty =
        DependencyProperty.Register(nameof(ShowSeparator), typeof(bool), typeof(KeyValueRow), new PropertyMetadata(true));

    /// <summary>The last row of a group draws no separator.</summary>
    public bool IsLastRow
    {
        get => (bool)GetValue(IsLastRowProperty);
        set => SetValue(IsLastRowProperty, value);
    }

    public static readonly DependencyProperty IsLastRowProperty =
        DependencyProperty.Register(nameof(IsLastRow), typeof(bool), typeof(KeyValueRow), new PropertyMetadata(false));

    /// <summary>
    /// Only the bottom edge can be non-zero: (true, false) gives 0,0,0,1, while (true, true),
    /// (false, false) and (false, true) give a zero thickness.
    /// </summary>
    public Thickness SeparatorThickness(bool showSeparator, bool isLastRow) =>
        new(0, 0, 0, showSeparator && !isLastRow ? 1 : 0);

    /// <summary>
    /// The mono font is looked up by key in the application's resources at call time. Otherwise the
    /// control's own inherited FontFamily is returned unchanged.
    /// </summary>
    public FontFamily ValueFont(bool isMono) =>
        isMono ? (FontFamily)Application.Current.Resources["MonoFontFamily"] : FontFamily;
}
