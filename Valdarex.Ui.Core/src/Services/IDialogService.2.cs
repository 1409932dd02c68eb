using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Modal dialogs and drawers the view models open without knowing how they
/// are hosted: shift counts, checkout, catalog forms, purchases, users and
/// exchange rates.
/// </summary>
public interface IDialogService
{
    Task<IReadOnlyList<ShiftCashCount>?> ShowOpenShiftDialogAsync(IReadOnlyList<Currency> currencies);

    Task<IReadOnlyList<ShiftCashCount>?> ShowCloseShiftDialogAsync(Shift shift,
        IReadOnlyList<SalePayment> payments, IReadOnlyList<Currency> currencies, string? cashierName);

    /// <summary>
    /// Read-only shift details: reconciliation with the breakdown per payment
    /// method for the given shift.
    /// </summary>
    Task ShowShiftDetailsDialogAsync(Shift shift, IReadOnlyList<SalePayment> payments,
        IReadOnlyList<Currency> currencies, string? cashierName, string revenueText);

    Task<CheckoutResult?> ShowCheckoutDialogAsync(decimal total,
        IReadOnlyList<Currency> currencies,
        IReadOnlyDictionary<Guid, decimal> ratesToBase,
        IReadOnlyList<PaymentAccount> paymentAccounts,
        bool showCustomer = true);

    Task ShowReceiptDialogAsync(string saleNumber, DateTime receiptDate,
        string? cashierName, string baseCurrencyCode,
        IReadOnlyList<ReceiptLineItem> items, IReadOnlyList<ReceiptPaymentLine> payments,
        decimal total, decimal change);

    /// <summary>
    /// Sale report by id so the Sales grid can open it without first
    /// loading the entity. Returns false when the sale no longer exists.
    /// <paramref name="onChanged"/> runs when the sale was changed from the dialog.
    /// </summary>
    Task<bool> ShowSaleDetailAsync(Guid saleId, Func<Task>? onChanged = null);

    /// <summary>
    /// Product form — Nuevo/Editar uses it, so every entry point creates
    /// identical records. Brands, units and categories it needs can be created
    /// inline through the callbacks the caller passes. Returns the unsaved
    /// product with its pending image action, or null.
    /// <paramref name="prefill"/> carries data from the package item dialog.
    /// </summary>
    Task<ProductDialogResult?> ShowProductDialogAsync(Guid organizationId, Product? existing,
        IReadOnlyList<Category> categories, IReadOnlyList<Brand> brands, IReadOnlyList<UnitOfMeasure> unitsOfMeasure,
        Func<string, Task<bool>> isBarcodeUniqueAsync,
        Func<string, Task<Brand?>> createBrandAsync, Func<string, string?, Task<UnitOfMeasure?>> createUnitOfMeasureAsync,
        Func<string, Task<Category?>> createCategoryAsync,
        NewProductPrefill? prefill = null, bool blocksNavigation = false);

    /// <summary>
    /// The cashier scans into a text box and presses enter. Null when cancelled.
    /// </summary>
    Task<string?> ShowBarcodeScanDialogAsync();

    /// <summary>
    /// Abre la cámara y coge una foto del producto; null si el usuario cancela.
    /// </summary>
    Task<object?> ShowPhotoCaptureDialogAsync();

    /// <summary>Gasto operativo: descripción, importe, moneda y categoría. Devuelve el borrador a guardar, o null si se cancela.</summary>
    Task<ExpenseDraft?> ShowExpenseDialogAsync(IReadOnlyList<Currency> currencies,
        IReadOnlyList<ExpenseCategory> categories);

    /// <summary>
    /// Customer form — Nuevo/Editar uses it from any entry point. Null when
    /// cancelled.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.Customers.CustomerDraft?> ShowCustomerDialogAsync(Customer? existing);

    /// <summary>
    /// Historial de ventas de un cliente — read-only.
    /// </summary>
    Task ShowCustomerHistoryAsync(Customer customer);

    /// <summary>
    /// Save as order (hold) — so the register can find the held sale again
    /// when the customer comes back.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.POS.SaveAsOrderResult?> ShowSaveAsOrderDialogAsync(bool hasOpenShift);

    /// <summary>
    /// Edits an existing cart line (the product cannot change). Null when cancelled.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.POS.CartLineDraft?> ShowCartLineDialogAsync(Valdarex.Ui.Core.Views.POS.CartItem existing, string currencyCode);

    /// <summary>
    /// Pago de un pedido desde el listado, registrado en el turno indicado;
    /// null si el usuario cancela.
    /// </summary>
    Task<IReadOnlyList<Valdarex.POS.Entities.SalePayment>?> ShowOrderPaymentDialogAsync(Valdarex.Ui.Core.Views.Orders.SaleRow row, Guid shiftId);

    /// <summary>Ficha completa de un pedido. Solo lectura; pagar abre <see cref="ShowOrderPaymentDialogAsync"/>.</summary>
    Task ShowOrderDetailAsync(Valdarex.Ui.Core.Views.Orders.SaleRow row);

    /// <summary>
    /// Opens the activation form on top of the screen.
    /// </summary>
    void ShowLicenseActivation(Valdarex.Ui.Core.Views.License.LicenseViewModel licenseViewModel);

    Task<bool> ConfirmAsync(string title, string message, string confirmLabel, bool isDanger = false);

    /// <summary>
    /// One-button notice — things that aren't worth a yes/no.
    /// </summary>
    Task AlertAsync(string title, string message, string okLabel);

    /// <summary>
    /// Single-name prompt with an optional secondary field. The name on OK;
    /// null if the operator backed out.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.Common.SimpleNameResult?> ShowSimpleNameDialogAsync(string title,
        string nameLabel, string? existingName,
        string? secondaryLabel = null, string? existingSecondary = null);

    /// <summary>
    /// Manual stock adjustment for one product against one of its lots.
    /// Returns the adjustment and reason; null if cancelled.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.Inventory.StockAdjustment?> ShowStockAdjustDialogAsync(
        string productName, IReadOnlyList<Valdarex.Ui.Core.Views.Inventory.LotOption> lots, UnitOfMeasure? unit = null);

    /// <summary>
    /// Currency form — Nuevo/Editar. Returns the record to save, or null if cancelled.
    /// </summary>
    Task<Currency?> ShowCurrencyDialogAsync(Guid organizationId, Currency? existing);

    /// <summary>
    /// Payment account form — destino del dinero cobrado (caja física, cuenta
    /// bancaria, wallet), atado siempre a una moneda. Retorna la cuenta a
    /// guardar, o null si se cancela.
    /// </summary>
    Task<PaymentAccount?> ShowPaymentAccountDialogAsync(Guid organizationId,
        IReadOnlyList<Currency> currencies, PaymentAccount? existing);

    /// <summary>
    /// Form della spedizione. Restituisce il borrador a salvare, o null se
    /// viene annullato.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.Purchases.PackageDraft?> ShowPackageDialogAsync(
        Package? existing = null,
        IReadOnlyList<Valdarex.Ui.Core.Views.Purchases.PackageRateInput>? rates = null);

    /// <summary>
    /// Form della riga di spedizione: prodotto, quantità nella sua unità
    /// d'acquisto e valore per pezzo. Restituisce il risultato, o null se
    /// viene annullato.
    /// </summary>
    Task<Valdarex.Ui.Core.Views.Purchases.PackageItemFormResult?> ShowPackageItemDialogAsync(
        IReadOnlyList<Product> products,
        IReadOnlyList<Currency> currencies,
        Func<string, Task<Product?>> findProductByBarcodeAsync,
        Func<decimal, Guid, Guid, Task<decimal>> convertAmountAsync,
        Func<Product, Task<IReadOnlyList<UnitOfMeasure>>> loadPurchaseUnitsAsync,
        Func<Product, Valdarex.Ui.Core.Views.Common.UnitOfMeasureDraft, Task<UnitOfMeasure>> createPurchaseUnitAsync,
        IReadOnlyList<Valdarex.Ui.Core.Views.Purchases.PackageItemRow> existingItems,
        Valdarex.Ui.Core.Views.Purchases.PackageItemRow? editingRow = null,
        Func<NewProductPrefill, Task<Product?>>? createProductAsync = null,
        Valdarex.Ui.Core.Views.Purchases.SupplierChoices? suppliers = null,
        Func<Guid, string, Task>? adjustPriceAsync = null,
        Valdarex.Ui.Core.Views.Purchases.DestinationChoices? destinations = null);

    Task<Valdarex.Ui.Core.Views.Common.UnitOfMeasureDraft?> ShowUnitOfMeasureDialogAsync(
        IReadOnlyList<UnitOfMeasure> baseCandidates,
        UnitOfMeasure? existing = null,
        UnitOfMeasure? fixedBase = null);

    /// <summary>
    /// Costo adicional del paquete: concepto, monto y moneda. Retorna el borrador
    /// (ConceptId vacío = nuevo concepto, el llamador lo crea con createConceptAsync)
    /// o null si se cancela.
    /// </summary>
    Task<PackageExpenseDraft?> ShowPackageExpenseDialogAsync(
        IReadOnlyList<Currency> currencies,
        IReadOnlyList<PurchaseExpenseConcept> concepts,
        Func<string, Task<PurchaseExpenseConcept>> createConceptAsync,
        Valdarex.Ui.Core.Views.Purchases.PackageExpenseRow? editing = null);

    /// <summary>
    /// User account form — Nuevo/Editar. <paramref name="allRoles"/> is the only
    /// role list offered. Returns the user to save and the raw password (empty
    /// when editing and unchanged); a default pair if cancelled.
    /// </summary>
    Task<(User Entity, string Password)> ShowUserDialogAsync(
        Guid organizationId, User? existing, IReadOnlyList<Role> allRoles, Func<string, Task<bool>> isEmailUniqueAsync);

    /// <summary>
    /// Administrar roles — the permission editor. Save writes the whole set
    /// the operator left checked; new role is a name prompt.
    /// </summary>
    Task ShowRolesDialogAsync(
        IReadOnlyList<Role> roles,
        IReadOnlyList<Permission> allPermissions,
        Func<string, Task<Role>> createRoleAsync,
        Func<Guid, IReadOnlyList<Guid>, Task> savePermissionsAsync);

    /// <summary>
    /// One product's lot movements. Read-only; lot codes and user names are
    /// passed in already resolved.
    /// </summary>
    Task ShowLotMovementHistoryDialogAsync(string productName,
        IReadOnlyList<Valdarex.Inventory.Entities.LotMovement> movements,
        IReadOnlyDictionary<Guid, string> lotCodesById,
        IReadOnlyDictionary<Guid, string> userNamesById,
        Func<Valdarex.Inventory.Enums.LotMovementType, string> typeLabel);

    /// <summary>
    /// Audit log: read-only details of one audit log row.
    /// </summary>
    Task ShowAuditLogDetailDialogAsync(Valdarex.Ui.Core.Views.AuditLog.AuditLogRow row);

    /// <summary>
    /// Tipos de cambio contra la moneda base, en un panel lateral.
    /// </summary>
    Task ShowExchangeRatesDrawerAsync();

    /// <summary>
    /// Tipos de cambio vigentes de la organización — una línea compacta para
    /// el mostrador.
    /// </summary>
    Task<string> GetRateSummaryAsync();

    /// <summary>
    /// Opens a consumer view in a right-hand drawer. Returns true when the view
    /// was saved (callers use it to refresh the list behind the drawer).
    /// </summary>
    Task<bool> ShowCustomDrawerAsync(string title, IDialogViewModel vm, DrawerWidth width = DrawerWidth.Standard);

    /// <summary>
    /// Open Shift flow with register picker. By default only the shift dialog
    /// is shown and no register is chosen. Returns null when cancelled.
    /// </summary>
    public async Task<OpenShiftAnswer?> ShowOpenShiftWithRegisterDialogAsync(
        IReadOnlyList<Currency> currencies, IReadOnlyList<CashRegister> registerChoices)
    {
        IReadOnlyList<ShiftCashCount>? counts = await ShowOpenShiftDialogAsync(currencies);
        return counts is null ? null : new OpenShiftAnswer(counts, null);
    }
}
/// <summary>What to do with the photo currently attached (if any).</summary>
public sealed record PendingProductImage(byte[]? Bytes, byte[]? Thumbnail, bool Remove);

/// <summary>Product form result — the saved entity plus a pending image action.</summary>
public sealed record ProductDialogResult(Product? Product, PendingProductImage? Image);
