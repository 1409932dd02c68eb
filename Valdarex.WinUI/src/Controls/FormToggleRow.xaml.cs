/*
 * Declares the bindable label, explanation text and on/off state of a switch row whose layout
 * lives in XAML.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A form row with a label, an optional explanation under it and a switch; <see cref="IsOn"/> is two-way.
/// </summary>
public sealed partial class FormToggleRow : UserControl
{
    public FormToggleRow() => InitializeComponent();

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FormToggleRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to empty. Whether an empty Info takes up space depends on the XAML.
    /// </summary>
    public string Info
    {
        get => (string)GetValue(InfoProperty);
        set => SetValue(InfoProperty, value);
    }

    public static readonly DependencyProperty InfoProperty =
        DependencyProperty.Register(nameof(Info), typeof(string), typeof(FormToggleRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to false, so a row bound to nothing starts with the switch off.
    /// </summary>
    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(FormToggleRow), new PropertyMetadata(false));
}
