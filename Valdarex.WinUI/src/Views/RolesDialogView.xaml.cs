/*
 * The body of the roles drawer (RolesDialogViewModel as DataContext): the roles, the permissions of the selected one, and a new role by name.
 */
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class RolesDialogView : UserControl
{
    public RolesDialogView()
    {
        InitializeComponent();
    }
}
