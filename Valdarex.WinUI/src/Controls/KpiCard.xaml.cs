/*
 * Holds the settings of a key-figure card as dependency properties. Each has a default: empty
 * texts, no brushes or command, centred and untinted. Three helpers turn the settings into what
 * the card draws: a background brush, a brush for the value and a horizontal alignment. Each
 * helper reads only its arguments and never the properties, so its result follows whatever the
 * caller passes. The two brush helpers fall back to application resources.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A key figure on a card: a label over the value, a caption under it, and, when <see cref="Command"/> is set, an action button (<c>Action</c>) that runs it.
/// </summary>
public sealed partial class KpiCard : UserControl
{
    /// <summary>
    /// Loads the control's markup. The properties below keep their registered defaults until a
    /// caller sets them.
    /// </summary>
    public KpiCard() => InitializeComponent();

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Defaults to an empty string, so the getter returns "" rather than null while Value is unset.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(KpiCard), new PropertyMetadata(string.Empty));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(KpiCard), new PropertyMetadata(string.Empty));

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(KpiCard), new PropertyMetadata(string.Empty));

    /// <summary>The value's colour; the theme's text colour when unset.</summary>
    public Brush? Accent
    {
        get => (Brush?)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    /// <summary>
    /// Defaults to null, which makes ValueBrush fall back to the application's TextPrimaryBrush
    /// resource.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(KpiCard), new PropertyMetadata(null));

    public bool Centered
    {
        get => (bool)GetValue(CenteredProperty);
        set => SetValue(CenteredProperty, value);
    }

    /// <summary>
    /// Defaults to true, so a card centres its text unless a caller sets Centered to false.
    /// </summary>
    public static readonly DependencyProperty CenteredProperty =
        DependencyProperty.Register(nameof(Centered), typeof(bool), typeof(KpiCard), new PropertyMetadata(true));

    /// <summary>Fills the card with <see cref="TintBackground"/>.</summary>
    public bool Tinted
    {
        get => (bool)GetValue(TintedProperty);
        set => SetValue(TintedProperty, value);
    }

    /// <summary>
    /// Defaults to false. Setting Tinted alone is not enough: CardBackground uses the tint only
    /// when TintBackground is also non-null.
    /// </summary>
    public static readonly DependencyProperty TintedProperty =
        DependencyProperty.Register(nameof(Tinted), typeof(bool), typeof(KpiCard), new PropertyMetadata(false));

    public Brush? TintBackground
    {
        get => (Brush?)GetValue(TintBackgroundProperty);
        set => SetValue(TintBackgroundProperty, value);
    }

    public static readonly DependencyProperty TintBackgroundProperty =
        DependencyProperty.Register(nameof(TintBackground), typeof(Brush), typeof(KpiCard), new PropertyMetadata(null));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(KpiCard), new PropertyMetadata(null));

    public object? CommandParameter
    {
        get => (object?)GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(KpiCard), new PropertyMetadata(null));

    /// <summary>
    /// Uses the tint only when both conditions hold. For example, tinted true with a brush returns
    /// that brush. Tinted true with a null tint, or tinted false with any tint, returns the
    /// SurfaceBrush resource. The resource must be a Brush, or the cast throws.
    /// </summary>
    public Brush? CardBackground(bool tinted, Brush? tint) =>
        tinted && tint is not null ? tint : (Brush)Application.Current.Resources["SurfaceBrush"];

    /// <summary>
    /// Returns the accent when it is non-null; otherwise it returns the TextPrimaryBrush resource,
    /// cast to Brush.
    /// </summary>
    public Brush ValueBrush(Brush? accent) =>
        accent ?? (Brush)Application.Current.Resources["TextPrimaryBrush"];

    /// <summary>
    /// Maps true to Center and false to Left. No other alignment is ever produced.
    /// </summary>
    public HorizontalAlignment TextAlignment(bool centered) =>
        centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
}
