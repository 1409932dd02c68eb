/*
 * The body of the assign-cost-sheet drawer (AssignCostSheetDialogViewModel as DataContext): the product's cost sheets to pick one from.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class AssignCostSheetDialogView : UserControl
{
    public AssignCostSheetDialogView()
    {
        InitializeComponent();
    }
}
