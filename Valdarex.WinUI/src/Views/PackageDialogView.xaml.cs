/*
 * Code-behind for a XAML user control whose constructor only builds its element tree from the
 * markup.
 */
using Valdarex.Ui.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Valdarex.WinUI.Views;

public sealed partial class PackageDialogView : UserControl
{
    public PackageDialogView()
    {
        this.InitializeComponent();
    }
}
