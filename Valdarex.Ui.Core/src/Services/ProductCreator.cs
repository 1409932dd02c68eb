/*
 * Saves new and edited products through the product repository and writes one audit entry per
 * save. The entry's detail text is localised and formatted in the current culture. Both save
 * methods follow the same order, repository first and audit second. The catalog.manage right is
 * exposed as CanCreate for callers to check before they open the editor or save.
 */
using System.Globalization;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

using Valdarex.Audit;
using Valdarex.Audit.Abstractions;

/// <summary>
/// Saves a product entered in the catalogue editor, auditing the save.
/// </summary>
/// <remarks>
/// Carries the permission once, instead of each caller re-stating
/// the catalogue-management right.
/// </remarks>
public sealed class ProductCreator
{
    private readonly IProductRepository productRepo;
    private readonly ISessionService session;
    private readonly IAuditLogger auditLogger;
    private readonly ILocalizationService loc;

    /// <param name="productRepo">Persists the product.</param>
    /// <param name="session">Organization and rights.</param>
    /// <param name="auditLogger">Records who created and who changed it, and when.</param>
    /// <param name="loc">
    /// Resolves the detail text: an audit entry is read by a person — the translate
    /// page, the export — so it speaks the operator's language rather than a format
    /// argument from an assembly that has no table to resolve it against.
    /// </param>
    public ProductCreator(IProductRepository productRepo, ISessionService session, IAuditLogger auditLogger, ILocalizationService loc)
    {
        this.productRepo = productRepo;
        this.session = session;
        this.auditLogger = auditLogger;
        this.loc = loc;
    }

    /// <summary>Whether the session may create or edit products.</summary>
    public bool CanCreate => session.Can("catalog.manage");

    /// <summary>Saves a new product and records it in the audit trail.</summary>
    public async Task SaveNewAsync(Product product)
    {
        // The audit entry is written only after the save returns. If the save throws, LogAsync is
        // not reached, so the trail holds only completed saves.
        await productRepo.SaveAsync(product);
        await auditLogger.LogAsync(
            "product.created",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Audit_ProductCreated"), product.Name),
            "Product",
            product.Id);
    }

    /// <summary>Saves an edited product and records it in the audit trail.</summary>
    public async Task SaveEditedAsync(Product product)
    {
        await productRepo.SaveAsync(product);
        // Same order as SaveNewAsync, with the product.edited action and its own template.
        await auditLogger.LogAsync(
            "product.edited",
            AuditCategory.Data,
            string.Format(CultureInfo.CurrentCulture, loc.Get("Str_Audit_ProductEdited"), product.Name),
            "Product",
            product.Id);
    }
}
