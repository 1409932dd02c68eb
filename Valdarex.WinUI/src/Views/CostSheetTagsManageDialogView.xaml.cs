/*
 * Commits a tag row's name edit when its editing control loses focus, by passing that row to the
 * view model's commit command.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Valdarex.Ui.Core.Views.CostSheets;

namespace Valdarex.WinUI.Views;

/// <summary>XAML code-behind for the CostSheetTagsManageDialog view.</summary>
public sealed partial class CostSheetTagsManageDialogView : UserControl
{
    public CostSheetTagsManageDialogView()
    {
        this.InitializeComponent();
    }

    private void OnNameLostFocus(object sender, RoutedEventArgs e) => Commit(sender);

    // Persist the name edit on blur.
    private void Commit(object sender)
    {
        if (DataContext is not CostSheetTagsManageViewModel vm) return;
        if (sender is not FrameworkElement element) return;
        // The row comes from the sender's own DataContext, not the view's; a failed check here or
        // above skips the commit without raising an error.
        if (element.DataContext is not CostSheetTagManageRow row) return;

        vm.CommitCommand.Execute(row);
    }
}
