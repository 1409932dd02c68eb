/*
 * WinUI user control with no logic beyond loading its XAML layout.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Valdarex.WinUI.Views;

public sealed partial class NewCostSheetDialogView : UserControl
{
    public NewCostSheetDialogView()
    {
        // Named XAML elements exist only after this call returns.
        InitializeComponent();
    }
}
