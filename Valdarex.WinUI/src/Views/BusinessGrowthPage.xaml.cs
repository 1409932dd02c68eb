/*
 * Wires the growth report view model into the page, refreshing the bindings and the table both on
 * navigation and again after the view model's asynchronous initialization finishes.
 */
namespace Valdarex.WinUI.Views
{
    public sealed partial class BusinessGrowthPage : global::Valdarex.WinUI.Views.ViewModelPage
    {
        public BusinessGrowthPage()
        {
            InitializeComponent();
        }

        public global::Valdarex.Ui.Core.Views.Reports.BusinessGrowthViewModel ViewModel => DataContext as global::Valdarex.Ui.Core.Views.Reports.BusinessGrowthViewModel;

        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            Table.ViewModel = ViewModel;
            // x:Bind only re-reads ViewModel when updated, because the getter raises no change
            // notification.
            Bindings.Update();
            _ = LoadAsync();
        }

        private async global::System.Threading.Tasks.Task LoadAsync()
        {
            // This is null whenever DataContext is not a BusinessGrowthViewModel.
            if (ViewModel is null)
            {
                return;
            }

            await ViewModel.InitializeAsync();
            Bindings.Update();
            Table.Refresh();
        }
    }
}
