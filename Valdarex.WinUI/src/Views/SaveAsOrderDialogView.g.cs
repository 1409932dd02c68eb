#pragma warning disable 1591

namespace Valdarex.WinUI.Views
{
    public sealed partial class SaveAsOrderDialogView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public SaveAsOrderDialogView()
        {
            InitializeComponent();
        }
    }
}

#pragma warning restore 1591
