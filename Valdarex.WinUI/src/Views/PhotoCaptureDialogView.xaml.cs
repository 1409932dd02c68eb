/*
 * Code-behind for an empty photo-capture user control that only loads its XAML-defined layout.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views
{
    public sealed partial class PhotoCaptureDialogView : UserControl
    {
        public PhotoCaptureDialogView()
        {
            this.InitializeComponent();
        }
    }
}
