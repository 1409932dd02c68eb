/*
 * WinUI user control whose constructor only loads its XAML-defined layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class LotDatesDialogView : UserControl
{
    public LotDatesDialogView()
    {
        InitializeComponent();
    }
}
