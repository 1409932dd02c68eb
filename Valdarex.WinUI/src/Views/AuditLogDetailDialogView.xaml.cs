/*
 * Code-behind whose constructor only builds the controls defined in markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class AuditLogDetailDialogView : UserControl
{
    public AuditLogDetailDialogView()
    {
        InitializeComponent();
    }
}
