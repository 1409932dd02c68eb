/*
 * Pairs with its XAML-generated partial half, which defines the content.
 */
namespace Valdarex.WinUI.Views
{
    public sealed partial class LocationDialogView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public LocationDialogView()
        {
            // Named elements stay null until this runs.
            this.InitializeComponent();
        }
    }
}
