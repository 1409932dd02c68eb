/*
 * Declares the bindable label and password of a form field whose layout lives in XAML.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A labelled password field; <see cref="Password"/> is two-way.
/// </summary>
public sealed partial class FormPasswordBox : UserControl
{
    public FormPasswordBox() => InitializeComponent();

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FormPasswordBox), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to an empty string rather than null, so a form that never sets it reads "" from it.
    /// </summary>
    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(nameof(Password), typeof(string), typeof(FormPasswordBox), new PropertyMetadata(string.Empty));
}
