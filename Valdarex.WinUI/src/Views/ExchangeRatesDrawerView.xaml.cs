/*
 * Code-behind for a WinUI user control whose constructor only loads the layout declared in its
 * XAML markup.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Views;

public sealed partial class ExchangeRatesDrawerView : UserControl
{
    public ExchangeRatesDrawerView()
    {
        InitializeComponent();
    }
}
