/*
 * Backs a user control with a shift flag, an optional font size, and two helpers that turn the
 * flag into opposite Visibility values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

public sealed partial class ShiftStatusPill : UserControl
{
    public ShiftStatusPill()
    {
        // Loads the control's XAML and must run before any element named in it is used.
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to false, so a pill with no value set reads as having no active shift.
    /// </summary>
    public static readonly DependencyProperty HasActiveShiftProperty =
        DependencyProperty.Register(
            nameof(HasActiveShift),
            typeof(bool),
            typeof(ShiftStatusPill),
            new PropertyMetadata(false));

    public bool HasActiveShift
    {
        get => (bool)GetValue(HasActiveShiftProperty);
        set => SetValue(HasActiveShiftProperty, value);
    }

    /// <summary>
    /// A nullable double defaulting to null, so an unset size stays distinct from any number.
    /// </summary>
    public static readonly DependencyProperty TextFontSizeProperty =
        DependencyProperty.Register(
            nameof(TextFontSize),
            typeof(double?),
            typeof(ShiftStatusPill),
            new PropertyMetadata(null));

    public double? TextFontSize
    {
        get => (double?)GetValue(TextFontSizeProperty);
        set => SetValue(TextFontSizeProperty, value);
    }

    /// <summary>
    /// Always the inverse of ActiveVisibility: false gives Visible here, Collapsed there.
    /// </summary>
    public Visibility NoShiftVisibility(bool hasActiveShift) =>
        hasActiveShift ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ActiveVisibility(bool hasActiveShift) =>
        hasActiveShift ? Visibility.Visible : Visibility.Collapsed;
}
