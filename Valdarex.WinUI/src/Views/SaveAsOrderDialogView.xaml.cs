/*
 * Builds the dialog's visual tree from its paired markup and adds no behaviour of its own.
 */
using Valdarex.WinUI.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;


namespace Valdarex.WinUI.Views;

public sealed partial class SaveAsOrderDialogView : UserControl
{

    public SaveAsOrderDialogView()
    {
        // Elements named in the markup exist only after this call.
        this.InitializeComponent();

    }

}
