/*
 * Code-behind for a dialog view that only loads its XAML-defined layout.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Valdarex.WinUI.Views;

public sealed partial class ShiftDetailsDialogView : UserControl
{
    public ShiftDetailsDialogView()
    {
        InitializeComponent();
    }
}
