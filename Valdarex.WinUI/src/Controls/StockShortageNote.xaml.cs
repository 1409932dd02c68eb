using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A warning line under a cart line when the stock does not cover it; hidden while <see cref="Note"/> is empty.
/// </summary>
public sealed partial class StockShortageNote : UserControl
{
    public StockShortageNote() => InitializeComponent();

    public string Note
    {
        get => (string)GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    public static readonly DependencyProperty NoteProperty =
        DependencyProperty.Register(nameof(Note), typeof(string), typeof(StockShortageNote), new PropertyMetadata(string.Empty));
}
