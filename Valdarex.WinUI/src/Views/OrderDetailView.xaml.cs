/*
 * User control code-behind whose constructor just builds the controls declared in XAML.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class OrderDetailView : UserControl
{
    public OrderDetailView()
    {
        InitializeComponent();
    }
}
