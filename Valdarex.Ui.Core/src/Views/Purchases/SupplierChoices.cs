using Valdarex.Purchasing.Entities;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// Supplier list for a package-line form, plus an optional inline "create new supplier"
/// hook. Mirrors PackageExpenseDialogViewModel.Initialize's createConceptAsync pattern
/// (delegate rather than a service interface) so Ui.Core doesn't depend on
/// IPurchasingService; PurchaseOrderViewModel supplies the real implementation.
/// </summary>
public sealed record SupplierChoices(
    IReadOnlyList<Supplier> Suppliers,
    Func<string, string, Task<Supplier>>? CreateAsync,
    Guid? DefaultSupplierId);
