using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class RecoveryCodeDialogView : UserControl
{
    public RecoveryCodeDialogView()
    {
        InitializeComponent();
    }
}
