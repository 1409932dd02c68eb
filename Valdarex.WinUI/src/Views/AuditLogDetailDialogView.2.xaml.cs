/*
 * User control whose constructor builds the XAML-defined content by calling InitializeComponent.
 */
using Valdarex.WinUI.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class AuditLogDetailDialogView : UserControl
{
    public AuditLogDetailDialogView()
    {
        this.InitializeComponent();
    }
}
