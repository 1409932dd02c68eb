/*
 * Hosts the built-in catalog screens as tabs of one page, keeping each catalog's ViewModel for the
 * page's lifetime and exposing only the one whose key matches CurrentTab. The constructor reads
 * the session's permissions once into the Can*Tab flags and picks the first tab the user can open.
 * SetTab changes CurrentTab, and OnCurrentTabChanged then raises notifications for every Is*Tab
 * flag and CurrentTabViewModel so the view swaps its content. Tab keys are plain strings shared by
 * the switch, the Is*Tab properties, the initial-tab chain and the SetTab argument, and they must
 * match exactly.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Nomenclators
{
    // The Nomenclators menu entry. It aggregates the ABM of the built-in catalogs
    // as tabs, displaying one at a time.
    //
    // Every catalog's ViewModel is held alive here; the tabs are shown one at a time.
    public partial class NomencladoresViewModel : ObservableObject
    {
        private readonly BrandsViewModel _brands;
        private readonly ExpenseCategoriesViewModel _expenseCategories;
        private readonly ProductCategoriesViewModel _productCategories;
        private readonly UnitsOfMeasureViewModel _unitsOfMeasure;
        private readonly PurchaseExpenseConceptsViewModel _purchaseExpenseConcepts;
        private readonly SuppliersViewModel _suppliers;
        private readonly CurrenciesViewModel _currencies;
        private readonly PaymentAccountsViewModel _paymentAccounts;
        private readonly CashRegistersViewModel _cashRegisters;
        private readonly EmailDomainsViewModel _emailDomains;
        private readonly LocationsViewModel _locations;

        /// <summary>
        /// The session is read only here and not stored, so permission changes after construction
        /// do not update the tab flags.
        /// </summary>
        public NomencladoresViewModel(
            BrandsViewModel brandsViewModel, ExpenseCategoriesViewModel expenseCategoriesViewModel,
            ProductCategoriesViewModel productCategoriesViewModel, UnitsOfMeasureViewModel unitsOfMeasureViewModel,
            PurchaseExpenseConceptsViewModel purchaseExpenseConceptsViewModel,
            CurrenciesViewModel currenciesViewModel, PaymentAccountsViewModel paymentAccountsViewModel,
            CashRegistersViewModel cashRegistersViewModel, SuppliersViewModel suppliersViewModel,
            EmailDomainsViewModel emailDomainsViewModel,
            LocationsViewModel locationsViewModel,
            ISessionService session)
        {
            _brands = brandsViewModel;
            _expenseCategories = expenseCategoriesViewModel;
            _productCategories = productCategoriesViewModel;
            _unitsOfMeasure = unitsOfMeasureViewModel;
            _purchaseExpenseConcepts = purchaseExpenseConceptsViewModel;
            _currencies = currenciesViewModel;
            _paymentAccounts = paymentAccountsViewModel;
            _cashRegisters = cashRegistersViewModel;
            _suppliers = suppliersViewModel;
            _emailDomains = emailDomainsViewModel;
            _locations = locationsViewModel;

            // Several tabs share one permission: catalog.manage opens three tabs, while
            // purchasing.create, finance.manage and settings.manage each open two.
            CanBrandsTab = session.Can("catalog.manage");
            CanProductCategoriesTab = session.Can("catalog.manage");
            CanUnitsTab = session.Can("catalog.manage");
            CanExpenseCategoriesTab = session.Can("expenses.manage");
            CanPurchaseExpenseConceptsTab = session.Can("purchasing.create");
            CanSuppliersTab = session.Can("purchasing.create");
            CanCurrenciesTab = session.Can("finance.manage");
            CanPaymentAccountsTab = session.Can("finance.manage");
            CanCashRegistersTab = session.Can("settings.manage");
            CanEmailDomainsTab = session.Can("users.manage");
            CanLocationsTab = session.Can("settings.manage");

            // The first tab the user can open.
            _currentTab = CanBrandsTab ? "brands"
                : CanProductCategoriesTab ? "product-categories"
                : CanExpenseCategoriesTab ? "expense-categories"
                : CanPurchaseExpenseConceptsTab ? "purchase-expense-concepts"
                : CanSuppliersTab ? "suppliers"
                : CanCurrenciesTab ? "currencies"
                : CanCashRegistersTab ? "cash-registers"
                : CanLocationsTab ? "locations"
                : CanEmailDomainsTab ? "email-domains"
                : "brands";
        }

        /// <summary>True if the user can open at least one tab.</summary>
        public static bool AnyTab(ISessionService session) =>
            session.Can("catalog.manage") || session.Can("expenses.manage")
            || session.Can("purchasing.create") || session.Can("finance.manage")
            || session.Can("settings.manage") || session.Can("users.manage");

        /// <summary>
        /// Get-only flags fixed at construction. AnyTab ORs the same six permissions these flags
        /// use, so adding a permission to a tab means updating both places.
        /// </summary>
        public bool CanBrandsTab { get; }
        public bool CanProductCategoriesTab { get; }
        public bool CanUnitsTab { get; }
        public bool CanExpenseCategoriesTab { get; }
        public bool CanPurchaseExpenseConceptsTab { get; }
        public bool CanSuppliersTab { get; }
        public bool CanCurrenciesTab { get; }
        public bool CanPaymentAccountsTab { get; }
        public bool CanCashRegistersTab { get; }
        public bool CanEmailDomainsTab { get; }
        public bool CanLocationsTab { get; }

        /// <summary>
        /// Each flag compares CurrentTab to its key. An unknown key leaves every flag false while
        /// CurrentTabViewModel falls back to the brands ViewModel.
        /// </summary>
        public bool IsBrandsTab => CurrentTab == "brands";
        public bool IsExpenseCategoriesTab => CurrentTab == "expense-categories";
        public bool IsProductCategoriesTab => CurrentTab == "product-categories";
        public bool IsUnitsOfMeasureTab => CurrentTab == "units-of-measure";
        public bool IsPurchaseExpenseConceptsTab => CurrentTab == "purchase-expense-concepts";
        public bool IsSuppliersTab => CurrentTab == "suppliers";
        public bool IsCurrenciesTab => CurrentTab == "currencies";
        public bool IsPaymentAccountsTab => CurrentTab == "payment-accounts";
        public bool IsCashRegistersTab => CurrentTab == "cash-registers";
        public bool IsEmailDomainsTab => CurrentTab == "email-domains";
        public bool IsLocationsTab => CurrentTab == "locations";

        /// <summary>The active tab's ViewModel.</summary>
        public object CurrentTabViewModel => CurrentTab switch
        {
            "payment-accounts" => _paymentAccounts,
            "expense-categories" => _expenseCategories,
            "product-categories" => _productCategories,
            "units-of-measure" => _unitsOfMeasure,
            "purchase-expense-concepts" => _purchaseExpenseConcepts,
            "suppliers" => _suppliers,
            "currencies" => _currencies,
            "cash-registers" => _cashRegisters,
            "email-domains" => _emailDomains,
            "locations" => _locations,
            _ => _brands
        };

        /// <summary>
        /// Stores any string as is and does not consult the Can*Tab flags.
        /// </summary>
        [RelayCommand]
        private void SetTab(string tab) => CurrentTab = tab;

        /// <summary>
        /// The constructor writes this field directly, which does not run OnCurrentTabChanged.
        /// Units and payment accounts never start, because their permissions already select brands
        /// or currencies earlier in the chain. For example, a user with only finance.manage starts
        /// on currencies, and a user with no permission falls back to "brands".
        /// </summary>
        [ObservableProperty]
        private string _currentTab;

        /// <summary>
        /// Every Is*Tab flag and CurrentTabViewModel is computed from CurrentTab rather than
        /// stored, so each must be announced here, or the view keeps showing the old tab.
        /// </summary>
        partial void OnCurrentTabChanged(string value)
        {
            OnPropertyChanged(nameof(IsBrandsTab));
            OnPropertyChanged(nameof(IsExpenseCategoriesTab));
            OnPropertyChanged(nameof(IsProductCategoriesTab));
            OnPropertyChanged(nameof(IsUnitsOfMeasureTab));
            OnPropertyChanged(nameof(IsPurchaseExpenseConceptsTab));
            OnPropertyChanged(nameof(IsSuppliersTab));
            OnPropertyChanged(nameof(IsCurrenciesTab));
            OnPropertyChanged(nameof(IsPaymentAccountsTab));
            OnPropertyChanged(nameof(IsCashRegistersTab));
            OnPropertyChanged(nameof(IsEmailDomainsTab));
            OnPropertyChanged(nameof(IsLocationsTab));
            OnPropertyChanged(nameof(CurrentTabViewModel));
        }
    }
}
