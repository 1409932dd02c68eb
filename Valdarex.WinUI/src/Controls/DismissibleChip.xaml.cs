/*
 * Declares the bindable text, command and command parameter of a removable chip whose layout lives
 * in XAML. The X button's behaviour comes from Command and CommandParameter, which are plain
 * dependency properties with null defaults.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A chip with a text and an X that runs <see cref="Command"/>.
/// </summary>
public sealed partial class DismissibleChip : UserControl
{
    public DismissibleChip() => InitializeComponent();

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(DismissibleChip), new PropertyMetadata(string.Empty));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(DismissibleChip), new PropertyMetadata(null));

    /// <summary>
    /// Typically identifies which chip was dismissed, so one command can serve a whole list of
    /// chips.
    /// </summary>
    public object? CommandParameter
    {
        get => (object?)GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(DismissibleChip), new PropertyMetadata(null));

    /// <summary>
    /// Exposes the XAML-named remove button so tests can reach it.
    /// </summary>
    internal Button RemoveButtonForTest => RemoveButton;
}
