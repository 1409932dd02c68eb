/*
 * Creates a WinUI user control whose content is loaded from its XAML markup.
 */
using Microsoft.UI.Xaml.Controls;

#nullable enable

namespace Valdarex.WinUI.Views;

public sealed partial class LocationDialogView : UserControl
{
    public LocationDialogView()
    {
        // Builds the XAML-declared elements; without it the control stays empty.
        InitializeComponent();
    }
}
