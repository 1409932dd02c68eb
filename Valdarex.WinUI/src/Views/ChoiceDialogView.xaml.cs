/*
 * Choice dialog body, whose constructor only loads the layout defined in markup.
 */
namespace Valdarex.WinUI.Views;

/// <summary>Content of the choice dialog.</summary>
public sealed partial class ChoiceDialogView : Microsoft.UI.Xaml.Controls.UserControl
{
    public ChoiceDialogView() => InitializeComponent();
}
