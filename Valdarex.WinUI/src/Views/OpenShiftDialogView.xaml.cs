/*
 * Code-behind for a user control; its constructor only loads the paired XAML layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class OpenShiftDialogView : UserControl
{
    public OpenShiftDialogView()
    {
        InitializeComponent();
    }
}
