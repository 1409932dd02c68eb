using System;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.Settings;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Valdarex.WinUI.Localization;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Página principal con una variante por rol (cajero, responsable y administrador): KPIs, ventas de la
/// semana, cajas registradoras, existencias bajas, envío local, accesos rápidos, usuarios y dispositivos.
/// El ViewModel expone el estado y los comandos; la página resuelve la navegación hacia las secciones
/// del shell a través de su NavigationView.
/// </summary>
public sealed partial class DashboardPage : ViewModelPage
{
    /// <summary>Etiquetas de las entradas del NavigationView del shell.</summary>
    private const string PosNavigationTag = "pos";
    private const string CatalogNavigationTag = "products";
    private const string PurchasesNavigationTag = "purchases";
    private const string ReportsNavigationTag = "reports";
    private const string NomenclatorsNavigationTag = "nomenclators";
    private const string SettingsNavigationTag = "settings";

    public DashboardPage()
    {
        NavigateToPosCommand = new RelayCommand(NavigateToPos, () => EntryIsShown(PosNavigationTag));
        NavigateToStockCommand = new RelayCommand(NavigateToStock, () => EntryIsShown(CatalogNavigationTag));
        NavigateToPurchasesCommand = new RelayCommand(NavigateToPurchases, () => EntryIsShown(PurchasesNavigationTag));
        NavigateToReportsCommand = new RelayCommand(NavigateToReports, () => EntryIsShown(ReportsNavigationTag));
        NavigateToCashRegistersCommand = new RelayCommand(
            NavigateToCashRegisters,
            () => EntryIsShown(NomenclatorsNavigationTag) && ViewModel?.CanManageRegisters == true);
        NavigateToUsersCommand = new RelayCommand(
            NavigateToUsers,
            () => EntryIsShown(SettingsNavigationTag) && ViewModel?.CanSeeUsers == true);
        InitializeComponent();
        NewSaleTile.Command = NavigateToPosCommand;

        Loaded += (_, _) => RefreshNavigationState();
    }

    public DashboardViewModel? ViewModel => DataContext as DashboardViewModel;

    /// <summary>Navega al POS.</summary>
    public IRelayCommand NavigateToPosCommand { get; }

    /// <summary>Navega a la sección Catálogo con el filtro de stock bajo.</summary>
    public IRelayCommand NavigateToStockCommand { get; }

    /// <summary>Navega a la sección Compras.</summary>
    public IRelayCommand NavigateToPurchasesCommand { get; }

    /// <summary>Navega a Nomencladores y abre su pestaña de cajas registradoras (gated por el permiso de gestión).</summary>
    public IRelayCommand NavigateToCashRegistersCommand { get; }

    /// <summary>Navega a Configuración y abre su pestaña de usuarios (gated por el permiso de ver usuarios).</summary>
    public IRelayCommand NavigateToUsersCommand { get; }

    /// <summary>Navega a la sección Reportes; las cabeceras de ventas de la semana lo usan.</summary>
    public IRelayCommand NavigateToReportsCommand { get; }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        RefreshNavigationState();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null)
            return;
        await ViewModel.InitializeAsync();
        Bindings.Update();
    }

    /// <summary>Atajo de nueva venta: marca el evento como atendido y ejecuta la navegación al POS.</summary>
    private void OnNewSaleAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        NavigateToPosCommand.Execute(null);
    }

    /// <summary>Abre la sección POS.</summary>
    private void NavigateToPos() => SelectEntry(PosNavigationTag);

    /// <summary>Abre la sección Compras.</summary>
    private void NavigateToPurchases() => SelectEntry(PurchasesNavigationTag);

    /// <summary>Abre la sección Reportes.</summary>
    private void NavigateToReports() => SelectEntry(ReportsNavigationTag);

    /// <summary>
    /// Abre Nomencladores y, en cuanto su ViewModel está disponible, selecciona la pestaña de cajas.
    /// </summary>
    private void NavigateToCashRegisters()
    {
        if (!SelectEntry(NomenclatorsNavigationTag))
            return;
        WhenCurrent<NomencladoresViewModel>(nomenclators => nomenclators.CurrentTab = "cash-registers");
    }

    /// <summary>
    /// Abre Configuración y, en cuanto su ViewModel está disponible, selecciona la pestaña de usuarios.
    /// </summary>
    private void NavigateToUsers()
    {
        if (!SelectEntry(SettingsNavigationTag))
            return;
        WhenCurrent<SettingsViewModel>(settings => settings.CurrentTab = "usuarios");
    }

    /// <summary>
    /// Avisa al shell de que Catálogo debe abrirse con el filtro de stock bajo; si la navegación no se
    /// produce, el aviso se cancela para que no quede pendiente.
    /// </summary>
    private void NavigateToStock()
    {
        var shell = FindShell();
        shell?.ExpectLowStockCatalog();
        if (!SelectEntry(CatalogNavigationTag))
            shell?.CancelExpectedLowStockCatalog();
    }

    /// <summary>Aplica <paramref name="apply"/> al VM de la sección si ya está construido o en cuanto se construye.</summary>
    private void WhenCurrent<T>(Action<T> apply) where T : class
    {
        var shell = FindShell();
        if (shell is null)
            return;
        if (shell.CurrentViewModel is T current)
        {
            apply(current);
            return;
        }
        shell.PropertyChanged += OnCurrentChanged;

        void OnCurrentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ShellViewModel.CurrentViewModel))
                return;
            shell.PropertyChanged -= OnCurrentChanged;
            if (shell.CurrentViewModel is T created)
                apply(created);
        }
    }

    /// <summary>El NavigationView del shell para resolver los elementos por tag y actualizar la selección.</summary>
    private NavigationView? FindNavigationView()
    {
        for (DependencyObject? current = this; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is NavigationView navigationView)
                return navigationView;
        }
        return null;
    }

    /// <summary>El ShellViewModel del árbol visual.</summary>
    private ShellViewModel? FindShell()
    {
        for (DependencyObject? current = this; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement { DataContext: ShellViewModel shell })
                return shell;
        }
        return null;
    }

    private NavigationViewItem? EntryOf(string tag)
    {
        var navigationView = FindNavigationView();
        if (navigationView is null)
            return null;
        return navigationView.MenuItems.Concat(navigationView.FooterMenuItems)
            .OfType<NavigationViewItem>()
            .FirstOrDefault(i => i.Tag is string itemTag && itemTag == tag);
    }

    /// <summary>La entrada de la sección existe y está visible.</summary>
    private bool EntryIsShown(string tag)
    {
        var entry = EntryOf(tag);
        return entry is not null && entry.Visibility == Visibility.Visible;
    }

    /// <summary>
    /// Abre la sección seleccionando su entrada del NavigationView, siempre que exista y esté visible.
    /// </summary>
    private bool SelectEntry(string tag)
    {
        var navigationView = FindNavigationView();
        var entry = EntryOf(tag);
        if (navigationView is null || entry is null || entry.Visibility != Visibility.Visible)
            return false;
        navigationView.SelectedItem = entry;
        return true;
    }

    private void RefreshNavigationState()
    {
        NavigateToPosCommand.NotifyCanExecuteChanged();
        NavigateToStockCommand.NotifyCanExecuteChanged();
        NavigateToPurchasesCommand.NotifyCanExecuteChanged();
        NavigateToReportsCommand.NotifyCanExecuteChanged();
        NavigateToCashRegistersCommand.NotifyCanExecuteChanged();
        NavigateToUsersCommand.NotifyCanExecuteChanged();

        // Los accesos rápidos sin permiso muestran el motivo como tooltip.
        var noAccess = StrExtension.Localization?.Get("Str_Dashboard_NoAccess");
        SetNoAccessHint(AdminQaNewSale, NavigateToPosCommand, noAccess);
        SetNoAccessHint(AdminQaStockEntry, NavigateToStockCommand, noAccess);
        SetNoAccessHint(AdminQaNewPackage, NavigateToPurchasesCommand, noAccess);
        SetNoAccessHint(AdminQaAddUser, NavigateToUsersCommand, noAccess);

        // Las acciones de las cabeceras se deshabilitan sin permiso y muestran el motivo; el tooltip
        // queda limpio cuando la acción está habilitada.
        AdminRegisters.ActionEnabled = NavigateToCashRegistersCommand.CanExecute(null);
        AdminRegisters.ActionToolTip = AdminRegisters.ActionEnabled ? string.Empty : noAccess ?? string.Empty;
        AdminUsersHeader.ActionEnabled = NavigateToUsersCommand.CanExecute(null);
        AdminUsersHeader.ActionToolTip = AdminUsersHeader.ActionEnabled ? string.Empty : noAccess ?? string.Empty;
        var reportsEnabled = NavigateToReportsCommand.CanExecute(null);
        ManagerWeekHeader.ActionEnabled = reportsEnabled;
        AdminWeekHeader.ActionEnabled = reportsEnabled;
        var reportsTip = reportsEnabled ? string.Empty : noAccess ?? string.Empty;
        ManagerWeekHeader.ActionToolTip = reportsTip;
        AdminWeekHeader.ActionToolTip = reportsTip;
    }

    private static void SetNoAccessHint(Button button, IRelayCommand command, string? text)
        => ToolTipService.SetToolTip(button, command.CanExecute(null) ? null : text);

    /// <summary>Color del texto del bloque de envío local: verde al día, rojo con envíos atascados, discreto en otro caso.</summary>
    public static Brush SyncToneBrush(SyncCardTone tone)
    {
        var resources = Microsoft.UI.Xaml.Application.Current.Resources;
        return (Brush)resources[tone switch
        {
            SyncCardTone.Success => "SuccessBrush",
            SyncCardTone.Danger => "DangerBrush",
            _ => "TextMutedBrush",
        }];
    }

    /// <summary>Las filas canceladas de las ventas recientes se atenúan.</summary>
    public static double RowOpacity(bool cancelled) => cancelled ? 0.5 : 1;

    /// <summary>Estado vacío de las ventas recientes cuando no hay ninguna.</summary>
    public static Visibility EmptyVisibility(int count) => count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
