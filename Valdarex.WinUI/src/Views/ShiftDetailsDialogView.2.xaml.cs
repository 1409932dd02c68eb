/*
 * UserControl code-behind whose constructor does nothing beyond InitializeComponent, which builds
 * the element tree declared in its XAML.
 */
using Valdarex.WinUI.Views;
using Valdarex.Finance;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VirtualKey = Windows.System.VirtualKey;

namespace Valdarex.WinUI.Views;

public sealed partial class ShiftDetailsDialogView : UserControl
{
    public ShiftDetailsDialogView()
    {
        InitializeComponent();
    }
}
