using Valdarex.Audit;
using Valdarex.Audit.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Whether the signed-in operator may create a new product, and — when
/// they may — creating one: saving the product and writing an audit entry.
///
/// <para>
/// Creation is gated on <c>catalog.manage</c>, the same grant that governs
/// changing an existing product.
/// </para>
/// </summary>
public sealed class ProductCreator
{
    private readonly IProductRepository _productRepo;
    private readonly ISessionService _session;
    private readonly IAuditLogger _auditLogger;
    private readonly ILocalizationService _loc;

    /// <summary>
    /// Wire the creator to the catalog, the session and the audit trail.
    /// </summary>
    public ProductCreator(
        IProductRepository productRepo,
        ISessionService session,
        IAuditLogger auditLogger,
        ILocalizationService loc)
    {
        _productRepo = productRepo;
        _session     = session;
        _auditLogger = auditLogger;
        _loc         = loc;
    }

    /// <summary>
    /// Whether the operator may create a product. Reads the session, so the
    /// answer tracks the live grants rather than a snapshot taken at first
    /// show.
    /// </summary>
    public bool CanCreate
        => _session.Can("catalog.manage");

    /// <summary>
    /// Saves a new product, then records the fact in the audit trail with the
    /// new product's id as the entity and its name as the summary.
    /// </summary>
    public async Task SaveNewAsync(Product product)
    {
        await _productRepo.SaveAsync(product, default);

        await _auditLogger.LogAsync(
            "product.created",
            AuditCategory.Data,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                          _loc.Get("Str_Audit_ProductCreated"), product.Name),
            entityType: nameof(Product),
            entityId:   product.Id);
    }
}
