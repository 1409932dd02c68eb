/*
 * Turns the dashboard's shortcuts into commands that follow the side menu. Each command can run
 * only while the matching NavigationView entry exists and is visible, and for purchases, registers
 * and users also when the shell or the view model grants the permission. Navigation works by
 * selecting that menu entry or by asking the ShellViewModel to open a tab or link; both the menu
 * and the shell are found by walking up the visual tree. RefreshNavigationState runs on Loaded and
 * on every OnNavigatedTo; it re-evaluates the commands, binds KPI cards only to links that can
 * open, and sets no-access tooltips.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views
{
    /// <summary>
    /// Dashboard de la pantalla de trabajo: varía por rol y abre sus accesos
    /// rápidos seleccionando la entrada del menú lateral o pidiendo la
    /// pestaña al shell.
    /// </summary>
    public sealed partial class DashboardPage : ViewModelPage
    {
        // Tags de las entradas del menú que abren los accesos rápidos.
        private const string PosNavigationTag = "pos";
        /// <summary>
        /// Both stock and purchases depend on this one entry, so hiding it disables both shortcuts.
        /// </summary>
        private const string CatalogNavigationTag = "inventory";
        private const string ReportsNavigationTag = "reports";
        private const string NomenclatorsNavigationTag = "nomenclators";
        private const string SettingsNavigationTag = "settings";

        // Un comando por acceso del dashboard, compartido por las tarjetas
        // que lo abren.
        private readonly Dictionary<DashboardLink, RelayCommand> _links = [];

        public DashboardPage()
        {
            // Every CanExecute walks the visual tree when it is queried, so before the page is
            // attached to the tree every command reports false.
            NavigateToPosCommand = new RelayCommand(NavigateToPos, () => EntryIsShown(PosNavigationTag));
            NavigateToStockCommand = new RelayCommand(NavigateToStock, () => EntryIsShown(CatalogNavigationTag));
            // With no shell among the ancestors, the "?? false" makes purchases unavailable even
            // when the catalog entry is visible.
            NavigateToPurchasesCommand = new RelayCommand(
                NavigateToPurchases,
                () => EntryIsShown(CatalogNavigationTag) && (FindShell()?.CanPurchasing ?? false));
            NavigateToReportsCommand = new RelayCommand(NavigateToReports, () => EntryIsShown(ReportsNavigationTag));
            NavigateToCashRegistersCommand = new RelayCommand(
                NavigateToCashRegisters,
                () => EntryIsShown(NomenclatorsNavigationTag) && ViewModel?.CanManageRegisters == true);
            NavigateToUsersCommand = new RelayCommand(
                NavigateToUsers,
                () => EntryIsShown(SettingsNavigationTag) && ViewModel?.CanSeeUsers == true);

            // One command is built per enum value, so the lookup in LinkCard never misses. Each
            // iteration captures its own link value, so every command opens its own link.
            foreach (var link in System.Enum.GetValues<DashboardLink>())
            {
                _links[link] = new RelayCommand(() => FindShell()?.OpenDashboardLink(link), () => CanOpen(link));
            }

            // The named elements such as NewSaleTile exist only after InitializeComponent, so the
            // tile can only be wired after this call.
            InitializeComponent();
            // The tile, the keyboard accelerator and the admin quick button all share this one
            // command, so they agree on availability.
            NewSaleTile.Command = NavigateToPosCommand;
            // Al cargar, la página ya cuelga del árbol visual y encuentra el menú.
            Loaded += (_, _) => RefreshNavigationState();
        }

        /// <summary>
        /// This is null when the DataContext is absent or of another type; LoadAsync then does
        /// nothing.
        /// </summary>
        public DashboardViewModel? ViewModel => DataContext as DashboardViewModel;

        private bool CanOpen(DashboardLink link)
        {
            // With no shell ancestor, no link can open; otherwise DashboardLinks decides.
            var shell = FindShell();
            return shell != null && DashboardLinks.CanOpen(shell, link);
        }

        /// <summary>Liga una tarjeta a su acceso; queda sin comando si el
        /// acceso no se puede abrir.</summary>
        private void LinkCard(Valdarex.WinUI.Controls.KpiCard card, DashboardLink link)
        {
            var command = _links[link];
            // The command is refreshed before it is read, so the card gets the current result
            // rather than a stale one.
            command.NotifyCanExecuteChanged();
            // A link that can't open leaves the card with no command at all, so the card does
            // nothing when clicked.
            card.Command = command.CanExecute(null) ? command : null;
        }

        // --- Commands (referenced in XAML) ---
        public IRelayCommand NavigateToPosCommand { get; }
        public IRelayCommand NavigateToStockCommand { get; }
        public IRelayCommand NavigateToPurchasesCommand { get; }
        public IRelayCommand NavigateToCashRegistersCommand { get; }
        public IRelayCommand NavigateToUsersCommand { get; }
        public IRelayCommand NavigateToReportsCommand { get; }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // This re-reads the x:Bind paths, because ViewModel comes from a DataContext that may
            // have changed since the last visit.
            Bindings.Update();
            // Re-evaluar cada vez que se vuelve: entre visitas los permisos o
            // el menú pudieron cambiar el resultado de un acceso.
            RefreshNavigationState();
            // The task is not awaited, so the page shows at once and the data fills in when
            // LoadAsync finishes.
            _ = LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            if (ViewModel == null) return;
            await ViewModel.InitializeAsync();
            // The bindings are pushed a second time, now that InitializeAsync has filled the view
            // model.
            Bindings.Update();
        }

        // --- Navigation ---
        private void OnNewSaleAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Marking the event handled stops the accelerator from being routed further.
            args.Handled = true;
            // Even if the command runs while it can't execute, SelectEntry still refuses a hidden
            // or missing entry, so nothing happens.
            NavigateToPosCommand.Execute(null);
        }

        /// <summary>Abre el punto de venta seleccionando su entrada del menú.</summary>
        private void NavigateToPos()
        {
            // The result is ignored; a hidden entry simply leaves the page where it is.
            SelectEntry(PosNavigationTag);
        }

        private void NavigateToPurchases()
        {
            // Compras se abre como pestaña a través del shell.
            FindShell()?.ShowTab("compras");
        }

        private void NavigateToReports()
        {
            SelectEntry(ReportsNavigationTag);
        }

        /// <summary>Salta a la pestaña de cajas de Nomencladores, entrando
        /// primero a su sección.</summary>
        private void NavigateToCashRegisters()
        {
            // Setting the tab is skipped when the menu didn't switch, so that no unrelated
            // Nomenclators view model gets changed.
            if (!SelectEntry(NomenclatorsNavigationTag)) return;
            // Selecting the entry may replace the shell's current view model later rather than at
            // once, so the tab is applied through WhenCurrent.
            this.WhenCurrent<NomencladoresViewModel>(
                nomenclators => nomenclators.CurrentTab = "cash-registers");
        }

        private void NavigateToUsers()
        {
            if (!SelectEntry(SettingsNavigationTag)) return;
            this.WhenCurrent<SettingsViewModel>(settings => settings.CurrentTab = "usuarios");
        }

        /// <summary>Avisa al shell que el catálogo se abre por stock bajo; si
        /// no se pudo entrar, retira el aviso.</summary>
        private void NavigateToStock()
        {
            var shell = FindShell();
            // The notice is raised before the selection, because the catalog may open during the
            // SelectEntry call.
            shell?.ExpectLowStockCatalog();
            if (!SelectEntry(CatalogNavigationTag))
            {
                // The notice is withdrawn when the entry is hidden or there is no menu.
                shell?.CancelExpectedLowStockCatalog();
            }
        }

        /// <summary>
        /// Aplica <paramref name="apply"/> al VM actual del shell si es del tipo
        /// esperado; si no, espera al siguiente cambio de VM y lo aplica solo
        /// si ese tiene el tipo.
        /// </summary>
        private void WhenCurrent<T>(System.Action<T> apply) where T : class
        {
            var shell = FindShell();
            if (shell == null) return;
            // When the expected view model is already current, apply runs at once and no handler
            // is attached.
            if (shell.CurrentViewModel is T current)
            {
                apply(current);
                return;
            }
            // The handler removes itself on the first CurrentViewModel change, whatever its type,
            // so apply runs at most once. If the next view model is of another type, the action is
            // dropped. Changes to other properties are ignored.
            shell.PropertyChanged += RunWhenCurrent;
            void RunWhenCurrent(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName != nameof(ShellViewModel.CurrentViewModel)) return;
                shell.PropertyChanged -= RunWhenCurrent;
                if (shell.CurrentViewModel is T next) apply(next);
            }
        }

        private NavigationView? FindNavigationView()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                // Returns the nearest NavigationView ancestor, or null when the page is not
                // attached to a tree.
                if (parent is NavigationView nav) return nav;
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        private ShellViewModel? FindShell()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                // The first ancestor whose DataContext is a ShellViewModel wins.
                if (parent is FrameworkElement fe && fe.DataContext is ShellViewModel vm) return vm;
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>La entrada del menú por su tag; las del footer no están en
        /// <c>MenuItems</c> y se buscan aparte.</summary>
        private NavigationViewItem? EntryOf(string tag)
        {
            var nav = FindNavigationView();
            if (nav == null) return null;
            // Footer items are added because the settings entry can live there. OfType skips
            // separators and headers, and with duplicate tags the first match wins.
            return nav.MenuItems
                .Concat(nav.FooterMenuItems)
                .OfType<NavigationViewItem>()
                .FirstOrDefault(i => i.Tag is string t && t == tag);
        }

        /// <summary>
        /// A missing entry counts as not shown.
        /// </summary>
        private bool EntryIsShown(string tag) =>
            EntryOf(tag) is { } entry && entry.Visibility == Visibility.Visible;

        /// <summary>
        /// Navega seleccionando la entrada visible del menú con ese tag.
        /// <c>false</c> si no hay menú o la entrada no existe o está oculta.
        /// </summary>
        private bool SelectEntry(string tag)
        {
            var nav = FindNavigationView();
            var entry = EntryOf(tag);
            // The check is the same as in EntryIsShown, so a command that reported false can't
            // navigate either.
            if (nav == null || entry == null || entry.Visibility != Visibility.Visible) return false;
            // Setting the selection is the whole navigation; what opens then follows from the
            // menu's own selection handling.
            nav.SelectedItem = entry;
            return true;
        }

        /// <summary>Reevalúa los accesos y liga las tarjetas a los que se
        /// pueden abrir.</summary>
        private void RefreshNavigationState()
        {
            // The results depend on the visual tree and on permissions, which the commands can't
            // observe, so CanExecuteChanged is raised by hand so that bound buttons query again.
            NavigateToPosCommand.NotifyCanExecuteChanged();
            NavigateToStockCommand.NotifyCanExecuteChanged();
            NavigateToPurchasesCommand.NotifyCanExecuteChanged();
            NavigateToReportsCommand.NotifyCanExecuteChanged();
            NavigateToCashRegistersCommand.NotifyCanExecuteChanged();
            NavigateToUsersCommand.NotifyCanExecuteChanged();
            // Several cards share the Sales link; each one is checked and given its command
            // separately.
            LinkCard(LastSaleCard, DashboardLink.Sales);
            LinkCard(CancelledCard, DashboardLink.Sales);
            LinkCard(ManagerKpiSales, DashboardLink.Sales);
            LinkCard(ManagerKpiRevenue, DashboardLink.Sales);
            LinkCard(ManagerKpiLowStock, DashboardLink.LowStock);
            LinkCard(ManagerKpiProfit, DashboardLink.Sales);
            LinkCard(ManagerKpiShifts, DashboardLink.Shifts);
            LinkCard(AdminKpiSales, DashboardLink.Sales);
            LinkCard(AdminKpiRevenue, DashboardLink.Sales);
            LinkCard(AdminKpiLowStock, DashboardLink.LowStock);
            LinkCard(AdminKpiProfit, DashboardLink.Sales);
            LinkCard(AdminKpiDevices, DashboardLink.Devices);
            LinkCard(AdminKpiLicense, DashboardLink.License);

            // Donde el acceso no se puede abrir, el motivo va como tooltip.
            var denied = StrExtension.Localization?.Get("Str_Dashboard_NoAccess");
            // The text is null when no localization is loaded; a null tooltip clears any earlier
            // hint.
            SetNoAccessHint(AdminQaNewSale, NavigateToPosCommand, denied);
            SetNoAccessHint(AdminQaStockEntry, NavigateToStockCommand, denied);
            SetNoAccessHint(AdminQaNewPackage, NavigateToPurchasesCommand, denied);
            SetNoAccessHint(AdminQaAddUser, NavigateToUsersCommand, denied);
            // ActionEnabled and its tooltip come from the same CanExecute: enabled means no
            // tooltip, disabled means the no-access text, or empty when that text is missing.
            AdminRegisters.ActionEnabled = NavigateToCashRegistersCommand.CanExecute(null);
            AdminRegisters.ActionToolTip = AdminRegisters.ActionEnabled ? string.Empty : denied ?? string.Empty;
            AdminUsersHeader.ActionEnabled = NavigateToUsersCommand.CanExecute(null);
            AdminUsersHeader.ActionToolTip = AdminUsersHeader.ActionEnabled ? string.Empty : denied ?? string.Empty;

            // The reports result is computed once and shared by both week headers, since the
            // manager and admin variants use the same command.
            var reportsTip = NavigateToReportsCommand.CanExecute(null) ? string.Empty : denied ?? string.Empty;
            ManagerWeekHeader.ActionEnabled = NavigateToReportsCommand.CanExecute(null);
            AdminWeekHeader.ActionEnabled = NavigateToReportsCommand.CanExecute(null);
            ManagerWeekHeader.ActionToolTip = reportsTip;
            AdminWeekHeader.ActionToolTip = reportsTip;
        }

        /// <summary>El motivo del bloqueo como tooltip, solo cuando el comando
        /// no se puede ejecutar.</summary>
        private static void SetNoAccessHint(Button button, IRelayCommand command, string? text) =>
            ToolTipService.SetToolTip(button, command.CanExecute(null) ? null : text);

        /// <summary>El color del estado de la sincronización, tomado de los
        /// recursos de la aplicación.</summary>
        public static Brush SyncToneBrush(SyncCardTone tone) =>
            tone switch
            {
                SyncCardTone.Good => (Brush)Application.Current.Resources["SuccessBrush"],
                SyncCardTone.Bad => (Brush)Application.Current.Resources["DangerBrush"],
                _ => (Brush)Application.Current.Resources["TextMutedBrush"]
            };

        /// <summary>Una venta anulada queda en la lista, atenuada.</summary>
        public static double RowOpacity(bool cancelled) => cancelled ? 0.5 : 1.0;

        /// <summary>El aviso de lista vacía solo se ve cuando no hay ventas
        /// recientes.</summary>
        public static Visibility EmptyVisibility(int count) => count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
