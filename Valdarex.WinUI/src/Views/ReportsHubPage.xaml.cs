using Valdarex.Ui.Core.Views.Reports;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class ReportsHubPage : ViewModelPage
{
    public ReportsHubPage()
    {
        InitializeComponent();
    }

    public ReportsHubViewModel? ViewModel => DataContext as ReportsHubViewModel;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // templates materializing after NavigatedTo can miss the PropertyChanged
        // that fires as LoadAsync finishes; rebind explicitly so new containers
        // pick up the current card list and command references.
        Bindings.Update();
    }
}
