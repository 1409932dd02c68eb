/*
 * The audit log as a screen of the shell: the shell navigates to AuditLogViewModel, and this page
 * shows it through the same AuditLogContent the settings embed, loading it once it is shown.
 */
using Valdarex.Ui.Core.Views.AuditLog;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class AuditLogPage : ViewModelPage
{
    public AuditLogPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (DataContext is AuditLogViewModel viewModel)
        {
            _ = viewModel.InitializeAsync();
        }
    }
}
