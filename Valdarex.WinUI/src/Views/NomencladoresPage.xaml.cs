/*
 * Hosts the nomenclator lists and keeps the visible one loaded. On arrival the page subscribes to
 * its view model's property changes and attaches the current tab; each later CurrentTab change
 * attaches again. Attaching gives the matching list control the tab's view model and starts its
 * async initialization. The static helpers format row values for bindings.
 */
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Nomenclators hub. A tab strip swaps the visible typed list.
/// </summary>
public sealed partial class NomencladoresPage : ViewModelPage
{
	public NomencladoresPage() => InitializeComponent();

	/// <summary>
	/// Null when the data context is not a NomencladoresViewModel, so the handlers check it before
	/// use.
	/// </summary>
	public NomencladoresViewModel? ViewModel => DataContext as NomencladoresViewModel;

	/// <summary>
	/// Builds a new array of the eleven typed list controls on each access.
	/// </summary>
	internal NomenclatorListContent[] ListContents =>
		[BrandsContent, ProductCategoriesContent, UnitsContent, ExpenseCategoriesContent,
			PurchaseExpenseConceptsContent, SuppliersContent, CurrenciesContent, PaymentAccountsContent, CashRegistersContent, EmailDomainsContent, LocationsContent];

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);
		// Re-evaluates compiled bindings so those reading ViewModel see the data context now in
		// place.
		Bindings.Update();
		if (ViewModel == null) return;
		// Paired with the removal in OnNavigatedFrom; without it, the view model would keep
		// calling into a page no longer shown.
		ViewModel.PropertyChanged += OnViewModelPropertyChanged;
		// Needed on arrival because no change event fires for a tab that was already current.
		AttachCurrentTab();
	}

	protected override void OnNavigatedFrom(NavigationEventArgs e)
	{
		if (ViewModel != null) ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
		base.OnNavigatedFrom(e);
	}

	private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(NomencladoresViewModel.CurrentTab)) AttachCurrentTab();
	}

	/// <summary>
	/// Binds the now-visible typed tab's data context and refreshes its
	/// list. The data context is set before initializing.
	/// </summary>
	internal void AttachCurrentTab()
	{
		// A null view model or an unmatched type matches no case, and nothing is attached.
		switch (ViewModel?.CurrentTabViewModel)
		{
			case BrandsViewModel brands:
				Mount(BrandsContent, brands, brands.InitializeAsync);
				break;
			case ProductCategoriesViewModel categories:
				Mount(ProductCategoriesContent, categories, categories.InitializeAsync);
				break;
			case UnitsOfMeasureViewModel units:
				Mount(UnitsContent, units, units.InitializeAsync);
				break;
			case ExpenseCategoriesViewModel expenseCategories:
				Mount(ExpenseCategoriesContent, expenseCategories, expenseCategories.InitializeAsync);
				break;
			case PurchaseExpenseConceptsViewModel expenseConcepts:
				Mount(PurchaseExpenseConceptsContent, expenseConcepts, expenseConcepts.InitializeAsync);
				break;
			case SuppliersViewModel suppliers:
				Mount(SuppliersContent, suppliers, suppliers.InitializeAsync);
				break;
			case CurrenciesViewModel currencies:
				Mount(CurrenciesContent, currencies, currencies.InitializeAsync);
				break;
			case PaymentAccountsViewModel paymentAccounts:
				Mount(PaymentAccountsContent, paymentAccounts, paymentAccounts.InitializeAsync);
				break;
			case CashRegistersViewModel cashRegisters:
				Mount(CashRegistersContent, cashRegisters, cashRegisters.InitializeAsync);
				break;
			case EmailDomainsViewModel emailDomains:
				Mount(EmailDomainsContent, emailDomains, emailDomains.InitializeAsync);
				break;
			case LocationsViewModel locations:
				// The Locations panel's own data context is set too, so its bindings outside the
				// list see the same view model.
				LocationsPanel.DataContext = locations;
				Mount(LocationsContent, locations, locations.InitializeAsync);
				break;
		}
	}

	private static void Mount(FrameworkElement content, object viewModel, Func<Task> initialize)
	{
		// Assigns only when the view model differs, so revisiting a tab does not rebind its
		// content; initialization still runs on every attach.
		if (!ReferenceEquals(content.DataContext, viewModel)) content.DataContext = viewModel;
		initialize();
	}

	/// <summary>A payment account row's "use as default" action.</summary>
	private void MakeDefault_Click(object sender, RoutedEventArgs e)
	{
		// The row comes from the clicked element's template context, and the command runs only
		// while the payment accounts tab is current and allows that row.
		if (sender is FrameworkElement element && element.DataContext is PaymentAccountRow row
			&& ViewModel?.CurrentTabViewModel is PaymentAccountsViewModel accounts
			&& accounts.MakeDefaultCommand.CanExecute(row))
			accounts.MakeDefaultCommand.Execute(row);
	}

	/// <summary>
	/// Drops trailing zeros and keeps at most two decimals: 2.5 gives "×2.5" and 3 gives "×3".
	/// </summary>
	public static string FactorText(decimal factor) =>
		string.Format(System.Globalization.CultureInfo.CurrentCulture, "×{0:0.##}", factor);

	/// <summary>
	/// Every kind other than Warehouse gets the store label; without localization the enum name is
	/// shown.
	/// </summary>
	public static string KindText(LocationKind kind) =>
		StrExtension.Localization?.Get(kind == LocationKind.Warehouse ? "Str_Locations_KindWarehouse" : "Str_Locations_KindStore") ?? kind.ToString();

	public static string IntText(int value) => value.ToString(System.Globalization.CultureInfo.CurrentCulture);

	public static string YesNo(bool value) => StrExtension.Localization?.Get(value ? "Str_Common_Yes" : "Str_Common_No") ?? (value ? "Yes" : "No");

	public static Visibility VisibleWhen(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// Shown only for an active account that is not already the default.
	/// </summary>
	public static Visibility CanMakeDefault(bool isDefault, bool active) =>
		!isDefault && active ? Visibility.Visible : Visibility.Collapsed;
}
