using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// The exchange-rate summary in the title strip: a button showing <see cref="Text"/> that runs <see cref="Command"/> (the rates drawer); hidden while the text is empty.
/// </summary>
public sealed partial class RateChip : UserControl
{
    public RateChip() => InitializeComponent();

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(RateChip), new PropertyMetadata(string.Empty));

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(RateChip), new PropertyMetadata(null));
}
