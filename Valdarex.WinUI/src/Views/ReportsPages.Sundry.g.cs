namespace Valdarex.WinUI.Views {
    public sealed partial class SlowMovingPage : global::Valdarex.WinUI.Views.ViewModelPage {
        public SlowMovingPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns the page's strongly-typed DataContext (nullable).
        /// </summary>
        public global::Valdarex.Ui.Core.Views.Reports.SlowMovingViewModel? ViewModel => DataContext as global::Valdarex.Ui.Core.Views.Reports.SlowMovingViewModel;

        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            Table.ViewModel = ViewModel;
            Bindings.Update();
            _ = LoadAsync();
        }

        private async global::System.Threading.Tasks.Task LoadAsync()
        {
            global::Valdarex.Ui.Core.Views.Reports.SlowMovingViewModel? vm = ViewModel;
            if (vm is null)
            {
                return;
            }
            await vm.InitializeAsync();
            Bindings.Update();
            Table.Refresh();
        }
    }
}
