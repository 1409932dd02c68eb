/*
 * Shift-close dialog body; construction does nothing beyond loading its markup layout.
 */
namespace Valdarex.WinUI.Views;

/// <summary>Body of the shift-close dialog.</summary>
public sealed partial class CloseShiftDialogView : Microsoft.UI.Xaml.Controls.UserControl
{
    public CloseShiftDialogView() => InitializeComponent();
}
