using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class ProductDialogView : UserControl
{
    public ProductDialogView() => InitializeComponent();
}
