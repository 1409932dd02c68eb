/*
 * The body of the unit-of-measure drawer (UnitOfMeasureDialogViewModel as DataContext): name, abbreviation, the base unit with its factor or variable content, and whole or decimal quantities.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class UnitOfMeasureDialogView : UserControl
{
    public UnitOfMeasureDialogView()
    {
        InitializeComponent();
    }
}
