/*
 * A WinUI user control that draws a text label which can sit in a resting position or float, with
 * an active highlight. Its state lives in five dependency properties. Changing IsFloating switches
 * the control's visual state with transitions. The public helper methods turn property values into
 * visibility, alignment, margin, brush and font weight.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

public sealed partial class FloatingLabel : UserControl
{
    public FloatingLabel()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsFloating
    {
        get => (bool)GetValue(IsFloatingProperty);
        set => SetValue(IsFloatingProperty, value);
    }

    private static void OnIsFloatingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The cast holds because the control itself is the target. GoToState does nothing if no
        // visual state with the given name exists.
        VisualStateManager.GoToState((Control)d, (bool)e.NewValue ? "Floating" : "Resting", true);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool AnchorTop
    {
        get => (bool)GetValue(AnchorTopProperty);
        set => SetValue(AnchorTopProperty, value);
    }

    public double LeftInset
    {
        get => (double)GetValue(LeftInsetProperty);
        set => SetValue(LeftInsetProperty, value);
    }

    /// <summary>
    /// A null or empty string collapses the label, so it takes no layout space.
    /// </summary>
    public Visibility HasText(string text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    public VerticalAlignment EffectiveVerticalAlignment(bool anchorTop) =>
        anchorTop ? VerticalAlignment.Top : VerticalAlignment.Center;

    /// <summary>
    /// The top margin of 19 applies only when anchored at the top. For example, a leftInset of 16
    /// with anchorTop set gives a Thickness of (16, 19, 16, 0).
    /// </summary>
    public Thickness EffectiveMargin(double leftInset, bool anchorTop) =>
        new(leftInset, anchorTop ? 19 : 0, 16, 0);

    public Brush EffectiveForeground(bool isFloating, bool isActive)
    {
        // IsActive takes priority over IsFloating. An active label uses PrimaryBrush even while
        // resting.
        var resource = isActive
            ? "PrimaryBrush"
            : isFloating
                ? "TextSecondaryBrush"
                : "TextMutedBrush";
        return (Brush)Application.Current.Resources[resource];
    }

    /// <summary>
    /// The label is bold if either flag is set, and normal weight only when both are false.
    /// </summary>
    public FontWeight EffectiveFontWeight(bool isFloating, bool isActive) =>
        isFloating || isActive ? FontWeights.Bold : FontWeights.Normal;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(FloatingLabel),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The callback runs only when the value changes, so the default of false never triggers
    /// GoToState.
    /// </summary>
    public static readonly DependencyProperty IsFloatingProperty =
        DependencyProperty.Register(
            nameof(IsFloating),
            typeof(bool),
            typeof(FloatingLabel),
            new PropertyMetadata(false, OnIsFloatingChanged));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(
            nameof(IsActive),
            typeof(bool),
            typeof(FloatingLabel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty AnchorTopProperty =
        DependencyProperty.Register(
            nameof(AnchorTop),
            typeof(bool),
            typeof(FloatingLabel),
            new PropertyMetadata(false));

    /// <summary>
    /// The default inset of 16 matches the fixed right margin that EffectiveMargin applies.
    /// </summary>
    public static readonly DependencyProperty LeftInsetProperty =
        DependencyProperty.Register(
            nameof(LeftInset),
            typeof(double),
            typeof(FloatingLabel),
            new PropertyMetadata(16d));
}
