using System;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Counts;
using Valdarex.Ui.Core.Views.Movements;
using Valdarex.Ui.Core.Views.WriteOffs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products
{
    /// <summary>
    /// Sección “Productos” del módulo de catálogo, con sub-navegación horizontal
    /// (Productos / Movimientos de inventario).
    /// </summary>
    public partial class ProductCatalogViewModel : ObservableObject, IRemoteChangesAware
    {
        private readonly ISessionService _session;
        private readonly ICostSheetLauncher _costSheetLauncher;
        private readonly INavigationService _navigation;

        public ProductCatalogViewModel(
            ProductsViewModel productsViewModel,
            MovementsViewModel movementsViewModel,
            ICostSheetLauncher costSheetLauncher,
            ISessionService session,
            INavigationService navigation)
        {
            _session = session;
            _navigation = navigation;
            _costSheetLauncher = costSheetLauncher;
            ProductsViewModel = productsViewModel;
            MovementsViewModel = movementsViewModel;

            CurrentTab = ResolveInitialTab(session);

            // Cuando el usuario quiere confirmar el costo de un producto desde
            // la pestaña Productos, redireccionamos al módulo de costeo y le
            // pasamos el producto a través del launcher.
            productsViewModel.OpenCostSheetRequested += OnOpenCostSheetRequested;
        }

        public ProductsViewModel ProductsViewModel { get; }

        public MovementsViewModel MovementsViewModel { get; }

        public bool CanProducts => _session.Can("catalog.view");

        public bool CanMovements => _session.Can("inventory.view");

        public bool CanCount => _session.Can("inventory.count");

        [RelayCommand]
        private void OpenCount()
        {
            if (CanCount)
            {
                _navigation.NavigateTo<StockCountViewModel>();
            }
        }

        public bool CanWriteOff => _session.Can("inventory.writeoff");

        [RelayCommand]
        private void OpenWriteOff()
        {
            if (CanWriteOff)
            {
                _navigation.NavigateTo<StockWriteOffViewModel>();
            }
        }

        /// <summary>
        /// Tab por defecto al entrar al módulo: el primero que el usuario tenga
        /// permitido ver. Si no tiene permiso a ninguna pestaña, dejamos
        /// "productos" como valor por defecto.
        /// </summary>
        private static string ResolveInitialTab(ISessionService session)
        {
            if (session.Can("catalog.view")) return "productos";
            if (session.Can("inventory.view")) return "movimientos";
            return "productos";
        }

        // ---------------------------- sub-tabs ----------------------------

        public bool IsProductsTab => CurrentTab == "productos";

        public bool IsMovementsTab => CurrentTab == "movimientos";

        public object CurrentTabViewModel =>
            CurrentTab == "movimientos" ? MovementsViewModel : (object)ProductsViewModel;

        public bool CanReloadAfterRemoteChanges => IsProductsTab && ProductsViewModel.CanReloadAfterRemoteChanges;

        public Task ReloadAfterRemoteChangesAsync() => ProductsViewModel.ReloadAfterRemoteChangesAsync();

        [ObservableProperty]
        private string _currentTab;

        partial void OnCurrentTabChanged(string value)
        {
            OnPropertyChanged(nameof(IsProductsTab));
            OnPropertyChanged(nameof(IsMovementsTab));
            OnPropertyChanged(nameof(CurrentTabViewModel));
        }

        [RelayCommand]
        private void SetTab(string tab) => CurrentTab = tab;

        /// <summary>
        /// Cuando la pestaña Productos pide abrir el módulo de costeo, despachamos
        /// la solicitud con el producto seleccionado y dejamos al launcher manejar
        /// el cambio de layout.
        /// </summary>
        private void OnOpenCostSheetRequested(Guid productId, string productName)
        {
            _costSheetLauncher.RequestForProduct(productId, productName);
        }
    }
}
