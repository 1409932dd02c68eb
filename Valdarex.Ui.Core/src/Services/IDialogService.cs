/*
 * Declares the dialogs and drawers that view models await, each resolving with the user's answer
 * and null when the user cancels. Callers pass in the choices a dialog offers, such as currencies,
 * categories and lots. Anything the dialog must check or create while it is open goes back through
 * callback functions, such as barcode or email uniqueness and new brands, units, concepts or
 * roles. Several members have default bodies, and each resolves exactly as a cancel would, so an
 * implementation can omit them. IDialogViewModel is the contract for a view model hosted by
 * ShowCustomDrawerAsync, which closes itself through RequestClose.
 */
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Inventory;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Modal dialogs, asked for by the view models.
///
/// Every method returns null when the user cancels. Doing or cancelling a dialog is a normal
/// outcome of a flow, and a normal outcome is a return value, not an exception.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// The first step of opening a till. One row per currency the company takes, and the amount
    /// typed against each.
    ///
    /// An empty list is not "the user declined": a till can be opened with nothing in it. Null is.
    /// </summary>
    Task<IReadOnlyList<ShiftCashCount>?> ShowOpenShiftDialogAsync(IReadOnlyList<Currency> currencies);

    /// <summary>
    /// The count the cashier makes before closing. The shift and its payments go in with the
    /// dialog so the count can be compared against what the system expects.
    /// </summary>
    Task<IReadOnlyList<ShiftCashCount>?> ShowCloseShiftDialogAsync(
        Shift shift,
        IReadOnlyList<SalePayment> payments,
        IReadOnlyList<Currency> currencies,
        string cashierName);

    /// <summary>
    /// The full breakdown of a shift and its counts, on its own.
    ///
    /// Never cancelled, because the information is the whole point.
    /// </summary>
    Task ShowShiftDetailsDialogAsync(Shift shift, IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string cashierName, string revenueText);

    /// <summary>
    /// The money half of a sale: what the customer pays against and what comes back.
    /// </summary>
    Task<CheckoutResult?> ShowCheckoutDialogAsync(
        decimal total,
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToBase,
        IReadOnlyList<PaymentAccount> paymentAccounts,
        bool showCustomer = true,
        LiveTotal? liveTotal = null,
        bool isOrder = false);

    /// <summary>Opens a past sale (completed, cancelled or an order) from the sales history. True when it was cancelled, so the history reloads.</summary>
    Task<bool> ShowSaleDetailAsync(Guid saleId, Func<Task>? onChanged = null);

    /// <summary>
    /// Opens the product editor with an existing product or none. The pick lists come in as plain
    /// lists. Barcode uniqueness and the creation of brands, units of measure (two string
    /// arguments) and categories go back to the caller through the four callbacks. prefill and
    /// blocksNavigation are optional.
    /// </summary>
    Task<ProductDialogResult?> ShowProductDialogAsync(
        Guid organizationId,
        Product? existing,
        IReadOnlyList<Category> categories,
        IReadOnlyList<Brand> brands,
        IReadOnlyList<UnitOfMeasure> unitsOfMeasure,
        Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand?>> createBrandAsync,
        Func<string, string, Task<UnitOfMeasure?>> createUnitOfMeasureAsync,
        Func<string, Task<Category?>> createCategoryAsync,
        NewProductPrefill? prefill = null,
        bool blocksNavigation = false);

    /// <summary>
    /// Camera barcode scan in progress. Resolves with the decoded value, or null if
    /// the user dismisses the dialog.
    /// </summary>
    Task<string?> ShowBarcodeScanDialogAsync();

    /// <summary>
    /// Captures one frame from the user's camera for a product photo. Resolves with an opaque
    /// snapshot, or null when the user cancels.
    /// </summary>
    Task<object?> ShowPhotoCaptureDialogAsync();

    /// <summary>
    /// The currency and expense category lists are the choices offered, and editing defaults to
    /// null.
    /// </summary>
    Task<ExpenseDraft?> ShowExpenseDialogAsync(
        IReadOnlyList<Currency> currencies,
        IReadOnlyList<ExpenseCategory> categories,
        Expense? editing = null);

    /// <summary>
    /// Resolves with a CustomerDraft rather than a Customer entity.
    /// </summary>
    Task<Ui.Core.Views.Customers.CustomerDraft?> ShowCustomerDialogAsync(Customer? existing);

    /// <summary>
    /// Has no result, so a caller has no cancel to handle.
    /// </summary>
    Task ShowCustomerHistoryAsync(Customer customer);

    /// <summary>
    /// The caller states whether a shift is open, and preferredCustomerId, when given, names a
    /// customer for the dialog.
    /// </summary>
    Task<Ui.Core.Views.POS.SaveAsOrderResult?> ShowSaveAsOrderDialogAsync(bool hasOpenShift, Guid? preferredCustomerId = null);

    /// <summary>
    /// Takes the current CartItem and the currency code for its amounts, and resolves with a
    /// CartLineDraft.
    /// </summary>
    Task<Ui.Core.Views.POS.CartLineDraft?> ShowCartLineDialogAsync(Ui.Core.Views.POS.CartItem existing, string currencyCode);

    /// <summary>
    /// Takes the order row and the shift the payment belongs to; canDeliver defaults to false.
    /// </summary>
    Task<Ui.Core.Views.Orders.OrderPaymentResult?> ShowOrderPaymentDialogAsync(Ui.Core.Views.Orders.SaleRow row, Guid shiftId, bool canDeliver = false);

    /// <summary>
    /// Shows an order row and resolves without a result.
    /// </summary>
    Task ShowOrderDetailAsync(Ui.Core.Views.Orders.SaleRow row);

    /// <summary>
    /// Opens the orders drawer for in-sale work. True when an order was delivered or converted
    /// into the open sale, so the screen reloads its panel of open sales.
    /// </summary>
    Task<bool> ShowPosOrdersDrawerAsync();

    /// <summary>
    /// Synchronous and without a result, unlike the other members, so the caller gets no answer
    /// back from it.
    /// </summary>
    void ShowLicenseActivation(Ui.Core.Views.License.LicenseViewModel licenseViewModel);

    /// <summary>
    /// A question, phrased as the thing being done and with the thing it would destroy in
    /// <paramref name="message"/>: "Delete 'Coca-Cola'? This can't be undone."
    ///
    /// <para>
    /// <paramref name="confirmLabel"/> is the verb; the button otherwise answers "OK" to a question
    /// that was never asked. <paramref name="destructive"/> paints it red, and only for the deletes and
    /// cancels that genuinely cannot be taken back: a button that is red for everything is red for
    /// nothing.
    /// </para>
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool destructive = false);

    /// <summary>A message with a single button labelled <paramref name="okLabel"/>.</summary>
    Task AlertAsync(string title, string message, string okLabel);

    /// <summary>
    /// A general name prompt: the title and label come from the caller, along with the current name
    /// and, optionally, a second field's label and value.
    /// </summary>
    Task<SimpleNameResult?> ShowSimpleNameDialogAsync(
        string title,
        string nameLabel,
        string? existingName = null,
        string? secondaryLabel = null,
        string? existingSecondary = null);

    /// <summary>
    /// Takes the product name and its lot choices; the unit is optional.
    /// </summary>
    Task<StockAdjustment?> ShowStockAdjustDialogAsync(string productName, IReadOnlyList<LotOption> lots, UnitOfMeasure? unit = null);

    /// <summary>
    /// Takes the organization and an optional existing currency, and resolves with a Currency
    /// rather than a draft.
    /// </summary>
    Task<Currency?> ShowCurrencyDialogAsync(Guid organizationId, Currency? existing);

    /// <param name="currencies">One checkbox per currency this company takes; the account takes whichever are ticked.</param>
    Task<PaymentAccount?> ShowPaymentAccountDialogAsync(Guid organizationId, IReadOnlyList<Currency> currencies, PaymentAccount? existing);

    /// <param name="existing">When set, the dialog edits that package's header.</param>
    /// <param name="rates">Needed when the dialog also edits items: every edited row is projected into the base currency through its own exchange rate.</param>
    Task<Ui.Core.Views.Purchases.PackageDraft?> ShowPackageDialogAsync(Package? existing = null, IReadOnlyList<Ui.Core.Views.Purchases.PackageRateInput>? rates = null);

    /// <summary>
    /// The line editor: what arrived and what it cost. Quantity is in the unit the product is
    /// bought in, which is not always its base unit — <paramref name="findProductByBarcodeAsync"/>
    /// answers the scan field with a Product on a match.
    /// </summary>
    Task<Ui.Core.Views.Purchases.PackageItemFormResult?> ShowPackageItemDialogAsync(
        IReadOnlyList<Product> products,
        IReadOnlyList<Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync,
        Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, Ui.Core.Views.Common.UnitOfMeasureDraft, Task<UnitOfMeasure?>> createPurchaseUnitAsync,
        IReadOnlyList<Ui.Core.Views.Purchases.PackageItemRow> existingItems,
        Ui.Core.Views.Purchases.PackageItemRow? editingRow = null,
        Func<NewProductPrefill, Task<Product?>>? createProductAsync = null,
        Ui.Core.Views.Purchases.SupplierChoices? suppliers = null,
        Func<Guid, string, Task>? adjustPriceAsync = null,
        Ui.Core.Views.Purchases.DestinationChoices? destinations = null,
        Product? preselected = null);

    /// <summary>
    /// Add or edit one unit of measure. <paramref name="baseCandidates"/> are the units it may
    /// convert from; <paramref name="fixedBase"/>, when set, fixes that choice.
    /// </summary>
    Task<Ui.Core.Views.Common.UnitOfMeasureDraft?> ShowUnitOfMeasureDialogAsync(IReadOnlyList<UnitOfMeasure> baseCandidates, UnitOfMeasure? existing = null, UnitOfMeasure? fixedBase = null);

    /// <summary>
    /// One purchase-time expense and the lines it spreads over.
    /// <paramref name="createConceptAsync"/> creates a new expense concept from its key.
    /// </summary>
    Task<PackageExpenseDraft?> ShowPackageExpenseDialogAsync(
        IReadOnlyList<Currency> currencies,
        IReadOnlyList<PurchaseExpenseConcept> concepts,
        Func<string, Task<PurchaseExpenseConcept?>> createConceptAsync,
        Ui.Core.Views.Purchases.PackageExpenseRow? editing = null);

    /// <returns>The saved user and, when one was set, the password to show once.</returns>
    Task<(User User, string? GeneratedPassword)> ShowUserDialogAsync(
        Guid organizationId,
        User? existing,
        IReadOnlyList<Role> allRoles,
        Func<string, Task<bool>> isEmailUniqueAsync);

    /// <summary>
    /// The roles dialog. Saves which permissions a role grants; unticked ones are withdrawn.
    /// Creating a role is a sub-dialog opened from here.
    /// </summary>
    Task ShowRolesDialogAsync(
        IReadOnlyList<Role> roles,
        IReadOnlyList<Permission> allPermissions,
        Func<string, Task<Role?>> createRoleAsync,
        Func<Guid, IReadOnlyList<Guid>, Task> savePermissionsAsync);

    /// <summary>
    /// What happened to each unit of one product, oldest first.
    /// </summary>
    Task ShowLotMovementHistoryDialogAsync(
        string productName,
        IReadOnlyList<Valdarex.Inventory.Entities.LotMovement> movements,
        IReadOnlyDictionary<Guid, string> lotCodesById,
        IReadOnlyDictionary<Guid, string> userNamesById,
        Func<Valdarex.Inventory.Enums.LotMovementType, string> typeLabel);

    /// <summary>
    /// Shows one audit log row and resolves without a result.
    /// </summary>
    Task ShowAuditLogDetailDialogAsync(Ui.Core.Views.AuditLog.AuditLogRow row);
    /// <summary>
    /// Opens the rates drawer and resolves without a result.
    /// </summary>
    Task ShowExchangeRatesDrawerAsync();
    /// <summary>
    /// Not a dialog: it resolves with a summary string, which its type never allows to be null.
    /// </summary>
    Task<string> GetRateSummaryAsync();

    /// <summary>
    /// Opens a drawer hosting <paramref name="vm"/> under the heading <paramref name="title"/>
    /// and resolves with whether anything committed.
    /// </summary>
    Task<bool> ShowCustomDrawerAsync(string title, IDialogViewModel vm, DrawerWidth width = DrawerWidth.Standard);

    /// <inheritdoc cref="ShowOpenShiftDialogAsync"/>
    async Task<OpenShiftAnswer?> ShowOpenShiftWithRegisterDialogAsync(
        IReadOnlyList<Currency> currencies,
        IReadOnlyList<CashRegister> registerChoices)
    {
        // Reuses the plain count dialog. A cancel stays null, while an empty list is still a valid
        // opening with nothing in the till.
        IReadOnlyList<ShiftCashCount>? counts = await ShowOpenShiftDialogAsync(currencies);
        // The second OpenShiftAnswer argument is left null, so this default never records a
        // register choice.
        return counts is null ? null : new OpenShiftAnswer(counts, null);
    }

    /// <summary>Takes cash out of the till (a withdrawal or an error correction). Null = cancelled.</summary>
    Task<WithdrawCashAnswer?> ShowWithdrawCashDialogAsync(
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> available)
        => Task.FromResult<WithdrawCashAnswer?>(null);

    /// <summary>
    /// Three-way choice: first button (primary), second button, or Cancel.
    /// </summary>
    Task<ConfirmChoice> ChooseAsync(
        string title,
        string message,
        string firstLabel,
        string secondLabel)
        => Task.FromResult(ConfirmChoice.Cancel);

    Task<IReadOnlyList<Valdarex.POS.FixedMonthLine>?> ShowRegisterFixedExpensesDialogAsync(
        Valdarex.POS.PendingFixedMonth month,
        IReadOnlyList<Currency> currencies)
        => Task.FromResult<IReadOnlyList<Valdarex.POS.FixedMonthLine>?>(null);
}
