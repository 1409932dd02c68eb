/*
 * WinUI user control; construction just builds the visual tree declared in XAML.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class LotMovementHistoryDialogView : UserControl
{
    public LotMovementHistoryDialogView()
    {
        InitializeComponent();
    }
}
