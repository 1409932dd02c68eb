/*
 * Maps the back office's entities onto SQLite tables and runs every save through the same
 * pipeline. When the model is built, each entity gets an organization filter and, if it has a
 * DeletedAt column, a soft-delete filter. Both filters are named so a query can switch off one of
 * them alone, and child rows with no organization of their own are scoped through their parent.
 * Each save checks organization ownership when strict tenancy is on, then stamps timestamps, gives
 * unplaced lot movements and cash registers a default location, and rounds decimals, in that
 * order. The asynchronous save also adds change-log rows to the same save unless a remote-changes
 * scope is open. The organization comes from the signed-in session, or else from an explicit
 * scope, and an actor scope supplies the log's organization, device and user when nobody is signed
 * in.
 */
using System.Linq.Expressions;
using System.Reflection;
using Valdarex.Audit.Entities;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Sync;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Valdarex.Ui.Core.Infrastructure.Data;

/// <summary>
/// Derived contexts can turn on strict tenancy, exclude more types from soft-delete filtering and
/// wrap the asynchronous save; the protected constructor lets them pass their own options type.
/// </summary>
public class ValdarexDbContext : DbContext
{
    /// <summary>
    /// Supplies the signed-in organization, device and user; when it reports authenticated, its
    /// values override any explicit scope or actor.
    /// </summary>
    private readonly ISessionService session;

    /// <summary>
    /// Names used both when registering filters and with IgnoreQueryFilters, so one query can drop
    /// tenancy or soft-delete alone; the lot lookup in PlaceUnplacedRows drops both.
    /// </summary>
    public const string TenantFilter = "Tenant";
    public const string SoftDeleteFilter = "SoftDelete";

    /// <summary>
    /// Set once by ScopeToOrganization and consulted only while no session is authenticated.
    /// </summary>
    private Guid? _explicitOrganization;
    /// <summary>
    /// Current ActingAs actor, or null; Log reads it only when no session is authenticated, and a
    /// missing user id is stored as Guid.Empty.
    /// </summary>
    private (Guid Org, Guid Device, Guid User)? _actor;
    /// <summary>
    /// Nesting depth of open ApplyingRemoteChanges scopes; any value above zero suppresses change
    /// logging and timestamp stamping.
    /// </summary>
    private int _applyingRemoteChanges;

    public const int DecimalPrecision = 28;
    /// <summary>
    /// Fallback scale for RoundDecimalsToScale when a decimal property has no configured scale, so
    /// such values keep at most 8 decimal places.
    /// </summary>
    public const int DecimalScale = 8;

    /// <summary>
    /// Child types with no OrganizationId column, each mapped to its owning parent type and the
    /// name of its foreign-key property; ApplyQueryFilters turns each pair into a tenant filter
    /// that requires a visible parent row with that Id.
    /// </summary>
    public static readonly IReadOnlyDictionary<Type, (Type Parent, string Key)> ScopedThroughParent =
        new Dictionary<Type, (Type, string)>
        {
            [typeof(RolePermission)] = (typeof(Role), nameof(RolePermission.RoleId)),
            [typeof(UserRole)] = (typeof(User), nameof(UserRole.UserId)),
            [typeof(ProductPrice)] = (typeof(Product), nameof(ProductPrice.ProductId)),
            [typeof(LotMovement)] = (typeof(Lot), nameof(LotMovement.LotId)),
            [typeof(PackageItem)] = (typeof(Package), nameof(PackageItem.PackageId)),
            [typeof(PackageTotal)] = (typeof(Package), nameof(PackageTotal.PackageId)),
            [typeof(PackageExpense)] = (typeof(Package), nameof(PackageExpense.PackageId)),
            [typeof(CostSheetLine)] = (typeof(CostSheet), nameof(CostSheetLine.CostSheetId)),
            [typeof(CostSheetRate)] = (typeof(CostSheet), nameof(CostSheetRate.CostSheetId)),
            [typeof(ShiftCashCount)] = (typeof(Shift), nameof(ShiftCashCount.ShiftId)),
            [typeof(SaleItem)] = (typeof(Sale), nameof(SaleItem.SaleId)),
            [typeof(Cancellation)] = (typeof(Sale), nameof(Cancellation.SaleId)),
            [typeof(StockTransferLine)] = (typeof(StockTransfer), nameof(StockTransferLine.StockTransferId)),
            [typeof(StockCountLine)] = (typeof(StockCount), nameof(StockCountLine.StockCountId)),
            [typeof(StockWriteOffLine)] = (typeof(StockWriteOff), nameof(StockWriteOffLine.StockWriteOffId)),
            [typeof(StockProductionLine)] = (typeof(StockProduction), nameof(StockProductionLine.StockProductionId)),
        };

    /// <summary>
    /// AuditLogEntry rows keep appearing in queries even when their DeletedAt is set.
    /// </summary>
    public static readonly IReadOnlySet<Type> NotSoftDeleteFiltered = new HashSet<Type> { typeof(AuditLogEntry) };

    /// <summary>
    /// The generic parameterless Set&lt;T&gt;() overload, used to build parent subqueries inside
    /// filters; Single makes type initialization fail if no overload or several overloads match.
    /// </summary>
    private static readonly MethodInfo SetMethod = typeof(DbContext).GetMethods()
        .Single(m => m.Name == nameof(DbContext.Set) && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

    /// <summary>
    /// The IgnoreQueryFilters overload that takes filter names, so a parent subquery can drop only
    /// its soft-delete filter and keep its tenant filter.
    /// </summary>
    private static readonly MethodInfo IgnoreNamedFiltersMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Single(m => m.Name == nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters) && m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(IReadOnlyCollection<string>));

    /// <summary>
    /// Queryable.Any with a predicate, used to express that a matching parent exists.
    /// </summary>
    private static readonly MethodInfo AnyWithPredicateMethod = typeof(Queryable).GetMethods()
        .Single(m => m.Name == nameof(Queryable.Any) && m.GetParameters().Length == 2);

    /// <summary>
    /// Public constructor for dependency injection with typed options; it forwards to the protected
    /// one.
    /// </summary>
    public ValdarexDbContext(DbContextOptions<ValdarexDbContext> options, ISessionService session)
        : this((DbContextOptions)options, session) { }

    /// <summary>
    /// Takes untyped options so a derived context can pass its own options type through.
    /// </summary>
    protected ValdarexDbContext(DbContextOptions options, ISessionService session) : base(options)
    {
        this.session = session;
    }

    /// <summary>
    /// Example: with an authenticated session for organization A, this returns A even after
    /// ScopeToOrganization(B); without a session it returns B, or null when no scope was set.
    /// </summary>
    private Guid? OrgId => session.IsAuthenticated ? session.OrganizationId : _explicitOrganization;

    /// <summary>
    /// Exposes the resolved organization to derived contexts, with the same session-first rule.
    /// </summary>
    protected Guid? CurrentOrganizationId => OrgId;

    /// <summary>
    /// Off by default. A derived context turns it on to have every write checked against
    /// <see cref="OrgId"/> and to keep an unscoped context from reading across organizations.
    /// </summary>
    protected virtual bool StrictTenancy => false;

    /// <summary>
    /// Scopes this context to an explicit organization, for the unauthenticated host-side paths
    /// (licensing, orchestration, first-run) that have no signed-in user. A no-op concern when a real
    /// session exists — that always wins — and set once per context.
    /// </summary>
    public void ScopeToOrganization(Guid organizationId)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("An organization id is required.", nameof(organizationId));
        // Repeating the same id is accepted, and only a different id throws, so a context never
        // switches organizations once it is scoped.
        if (_explicitOrganization is { } existing && existing != organizationId)
            throw new InvalidOperationException("This context is already scoped to another organization; a scope is set once per context.");
        _explicitOrganization = organizationId;
    }

    /// <summary>
    /// Records who a write is on behalf of, for the scope of the returned token, so a write made
    /// without a signed-in session is logged against the given organization, device and user.
    /// </summary>
    public IDisposable ActingAs(Guid organizationId, Guid deviceId, Guid? userId = null)
    {
        // A later call replaces the stored actor, and disposing any token from this method clears
        // the actor outright rather than restoring an earlier one.
        _actor = (organizationId, deviceId, userId ?? Guid.Empty);
        return new ActorScope(this);
    }

    /// <summary>
    /// Log adds rows to this set during SaveChangesAsync, so they are written by the same base save
    /// call as the changes they describe.
    /// </summary>
    public DbSet<ChangeLog> ChangeLogs => Set<ChangeLog>();

    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();

    public DbSet<User> Users => Set<User>();

    public DbSet<Role> Roles => Set<Role>();

    public DbSet<EmailDomain> EmailDomains => Set<EmailDomain>();

    public DbSet<Permission> Permissions => Set<Permission>();

    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();

    public DbSet<UserRole> UserRoles => Set<UserRole>();

    public DbSet<Brand> Brands => Set<Brand>();

    public DbSet<Customer> Customers => Set<Customer>();

    public DbSet<Category> Categories => Set<Category>();

    public DbSet<UnitOfMeasure> UnitsOfMeasure => Set<UnitOfMeasure>();

    public DbSet<Currency> Currencies => Set<Currency>();

    public DbSet<ExchangeRate> ExchangeRates => Set<ExchangeRate>();

    public DbSet<Product> Products => Set<Product>();

    public DbSet<ProductPrice> ProductPrices => Set<ProductPrice>();

    public DbSet<ProductImage> ProductImages => Set<ProductImage>();

    public DbSet<ProductPack> ProductPacks => Set<ProductPack>();

    public DbSet<ProductPackImage> ProductPackImages => Set<ProductPackImage>();

    public DbSet<Setting> Settings => Set<Setting>();

    public DbSet<NotificationMute> NotificationMutes => Set<NotificationMute>();

    public DbSet<Lot> Lots => Set<Lot>();

    public DbSet<LotMovement> LotMovements => Set<LotMovement>();

    public DbSet<Location> Locations => Set<Location>();

    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();

    public DbSet<StockTransferLine> StockTransferLines => Set<StockTransferLine>();

    public DbSet<StockCount> StockCounts => Set<StockCount>();

    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();

    public DbSet<WriteOffReason> WriteOffReasons => Set<WriteOffReason>();

    public DbSet<StockWriteOff> StockWriteOffs => Set<StockWriteOff>();

    public DbSet<StockWriteOffLine> StockWriteOffLines => Set<StockWriteOffLine>();

    public DbSet<StockProduction> StockProductions => Set<StockProduction>();

    public DbSet<StockProductionLine> StockProductionLines => Set<StockProductionLine>();

    public DbSet<Package> Packages => Set<Package>();

    public DbSet<PackageItem> PackageItems => Set<PackageItem>();

    public DbSet<PackageTotal> PackageTotals => Set<PackageTotal>();

    public DbSet<LotOrigin> LotOrigins => Set<LotOrigin>();

    public DbSet<PurchaseExpenseConcept> PurchaseExpenseConcepts => Set<PurchaseExpenseConcept>();

    public DbSet<Supplier> Suppliers => Set<Supplier>();

    public DbSet<PackageExpense> PackageExpenses => Set<PackageExpense>();

    public DbSet<CostSheet> CostSheets => Set<CostSheet>();

    public DbSet<CostSheetLine> CostSheetLines => Set<CostSheetLine>();

    public DbSet<CostSheetRate> CostSheetRates => Set<CostSheetRate>();

    public DbSet<JobPosition> JobPositions => Set<JobPosition>();

    public DbSet<CostSheetExpenseRow> CostSheetExpenseRows => Set<CostSheetExpenseRow>();

    public DbSet<CostSheetTag> CostSheetTags => Set<CostSheetTag>();

    public DbSet<CostSheetTagLink> CostSheetTagLinks => Set<CostSheetTagLink>();

    public DbSet<CashRegister> CashRegisters => Set<CashRegister>();

    public DbSet<Shift> Shifts => Set<Shift>();

    public DbSet<ShiftCashCount> ShiftCashCounts => Set<ShiftCashCount>();

    public DbSet<Sale> Sales => Set<Sale>();

    public DbSet<SaleItem> SaleItems => Set<SaleItem>();

    public DbSet<SalePayment> SalePayments => Set<SalePayment>();

    public DbSet<Cancellation> Cancellations => Set<Cancellation>();

    public DbSet<PaymentAccount> PaymentAccounts => Set<PaymentAccount>();

    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();

    public DbSet<Expense> Expenses => Set<Expense>();

    public DbSet<CashWithdrawal> CashWithdrawals => Set<CashWithdrawal>();

    /// <summary>
    /// Configures tables, keys and indexes for each entity, then makes every Guid key
    /// client-assigned and adds the named filters last, once all these types are in the model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // ServerSequence is unique, so two log rows can never share a sequence value; the other
        // two indexes lead with OrganizationId and cover per-organization lookups by time and by
        // entity.
        modelBuilder.Entity<ChangeLog>(e => {
            e.ToTable("change_log");
            e.HasIndex(c => new { c.OrganizationId, c.CreatedAt });
            e.HasIndex(c => new { c.OrganizationId, c.EntityType, c.EntityId, c.CreatedAt });
            e.HasIndex(c => c.ServerSequence).IsUnique();
        });

        modelBuilder.Entity<AuditLogEntry>(e => {
            e.ToTable("audit_log_entries");
            e.HasIndex(a => new { a.OrganizationId, a.CreatedAt });
            e.HasIndex(a => new { a.OrganizationId, a.UserId });
            e.HasIndex(a => new { a.OrganizationId, a.Category });
        });

        modelBuilder.Entity<User>(e => {
            e.ToTable("users");
            // Email is unique within an organization but may repeat across organizations.
            e.HasIndex(u => new { u.OrganizationId, u.Email }).IsUnique();
            // Ignored members such as IsDeleted are not mapped, so they cannot be translated into
            // SQL in a query; soft-delete filtering works on the mapped DeletedAt column instead.
            e.Ignore(u => u.IsDeleted);
        });

        modelBuilder.Entity<EmailDomain>(e => {
            e.ToTable("email_domains");
            e.Ignore(d => d.Name);
            e.HasIndex(d => new { d.OrganizationId, d.Domain });
            e.Ignore(d => d.IsDeleted);
        });

        modelBuilder.Entity<Role>(e => {
            e.ToTable("roles");
            e.Ignore(r => r.IsDeleted);
            e.HasMany(r => r.RolePermissions).WithOne(rp => rp.Role).HasForeignKey(rp => rp.RoleId);
        });

        modelBuilder.Entity<Permission>(e => {
            e.ToTable("permissions");
            // Permission keys are unique, and the change log identifies grants by this key rather
            // than by id.
            e.HasIndex(p => p.Key).IsUnique();
        });

        modelBuilder.Entity<RolePermission>(e => {
            e.ToTable("role_permissions");
            // A composite key with no Id column, so TrackChangeLogsAsync derives a log id for
            // these rows instead of reading Id.
            e.HasKey(rp => new { rp.RoleId, rp.PermissionId });
        });

        modelBuilder.Entity<UserRole>(e => {
            e.ToTable("user_roles");
            // Same composite-key shape as RolePermission; its log id is derived from the user id
            // and role id.
            e.HasKey(ur => new { ur.UserId, ur.RoleId });
        });

        modelBuilder.Entity<Brand>(e => {
            e.ToTable("brands");
            e.Ignore(b => b.IsDeleted);
        });

        modelBuilder.Entity<Category>(e => {
            e.ToTable("categories");
            e.Ignore(c => c.IsDeleted);
        });

        modelBuilder.Entity<Customer>(e => {
            e.ToTable("customers");
            e.Ignore(c => c.IsDeleted);
            e.HasIndex(c => c.Name);
            e.HasIndex(c => c.Phone);
        });

        modelBuilder.Entity<UnitOfMeasure>(e => {
            e.ToTable("units_of_measure");
            e.Ignore(u => u.IsDeleted);
            e.Property<bool>(nameof(UnitOfMeasure.AllowsDecimals)).HasDefaultValue(false);
        });

        modelBuilder.Entity<Currency>(e => {
            e.ToTable("currencies");
            e.Ignore(c => c.IsDeleted);
            e.Property<bool>(nameof(Currency.AllowsTransfer)).HasDefaultValue(false);
            // Currency codes are unique per organization.
            e.HasIndex(c => new { c.OrganizationId, c.Code }).IsUnique();
        });

        modelBuilder.Entity<ExchangeRate>(e => {
            e.ToTable("exchange_rates");
            // At most one rate per currency and base-currency pair in an organization.
            e.HasIndex(er => new { er.OrganizationId, er.CurrencyId, er.BaseCurrencyId }).IsUnique();
        });

        modelBuilder.Entity<Product>(e => {
            e.ToTable("products");
            e.Ignore(p => p.IsDeleted);
            e.Property<bool>(nameof(Product.TracksStock)).HasDefaultValue(true);
            e.HasMany(p => p.Prices).WithOne(pp => pp.Product).HasForeignKey(pp => pp.ProductId);
            e.Ignore(p => p.IsPack);
            e.Ignore(p => p.HoldsStock);
            e.Property<decimal>(nameof(Product.UnitsPerPack)).HasDefaultValue(1m);
            e.HasIndex(p => p.PackOfProductId);
        });

        modelBuilder.Entity<ProductPrice>(e => {
            e.ToTable("product_prices");
            // At most one price per product per currency.
            e.HasIndex(pp => new { pp.ProductId, pp.CurrencyId }).IsUnique();
        });

        modelBuilder.Entity<ProductImage>(e => {
            e.ToTable("product_images");
            // The unique ProductId index allows at most one image row per product, and the cascade
            // removes that image with its product.
            e.HasIndex(pi => pi.ProductId).IsUnique();
            e.HasOne<Product>().WithMany().HasForeignKey(pi => pi.ProductId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProductPack>(e => {
            e.ToTable("product_packs");
            e.Ignore(p => p.IsDeleted);
            e.Property(p => p.Name).HasMaxLength(200);
            e.HasIndex(p => p.ProductId);
            e.HasIndex(p => new { p.OrganizationId, p.Barcode });
            // Deleting a product cascades to its packs, and through the next mapping to each
            // pack's image.
            e.HasOne<Product>().WithMany().HasForeignKey(p => p.ProductId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProductPackImage>(e => {
            e.ToTable("product_pack_images");
            e.HasIndex(pi => pi.PackId).IsUnique();
            e.HasOne<ProductPack>().WithMany().HasForeignKey(pi => pi.PackId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Setting>(e => {
            e.ToTable("settings");
            // Uniqueness spans Scope and ScopeId, so the same group and name can hold one row for
            // each Scope and ScopeId combination.
            e.HasIndex(s => new { s.OrganizationId, s.Group, s.Name, s.Scope, s.ScopeId }).IsUnique();
        });

        modelBuilder.Entity<NotificationMute>(e => {
            e.ToTable("notification_mutes");
            // At most one mute per alert, entity and user in an organization; the second index
            // covers lookups by entity alone.
            e.HasIndex(n => new { n.OrganizationId, n.AlertKey, n.EntityType, n.EntityId, n.UserId }).IsUnique();
            e.HasIndex(n => new { n.OrganizationId, n.EntityType, n.EntityId });
            e.Ignore(n => n.IsDeleted);
        });

        modelBuilder.Entity<Lot>(e => {
            e.ToTable("lots");
            e.Ignore(l => l.IsDeleted);
            // Lot codes are unique within an organization.
            e.HasIndex(l => new { l.OrganizationId, l.Code }).IsUnique();
        });
        modelBuilder.Entity<LotMovement>(e => {
            e.ToTable("lot_movements");
            e.HasIndex(lm => new { lm.LotId, lm.CreatedAt });
            e.HasIndex(lm => lm.LocationId);
        });

        modelBuilder.Entity<Location>(e => {
            e.ToTable("locations");
            e.Ignore(l => l.IsDeleted);
            e.HasIndex(l => l.OrganizationId);
        });

        modelBuilder.Entity<StockTransfer>(e => {
            e.ToTable("stock_transfers");
            e.Ignore(t => t.IsDeleted);
            e.HasIndex(t => t.OrganizationId);
            e.HasMany(t => t.Lines).WithOne().HasForeignKey(l => l.StockTransferId);
        });

        modelBuilder.Entity<StockTransferLine>(e => {
            e.ToTable("stock_transfer_lines");
            // The database never generates child line ids; the loop at the end of this method
            // applies the same rule to every Guid key.
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<StockCount>(e => {
            e.ToTable("stock_counts");
            e.Ignore(c => c.IsDeleted);
            e.HasIndex(c => c.OrganizationId);
            e.HasMany(c => c.Lines).WithOne().HasForeignKey(l => l.StockCountId);
        });

        modelBuilder.Entity<StockCountLine>(e => {
            e.ToTable("stock_count_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<WriteOffReason>(e => {
            e.ToTable("write_off_reasons");
            e.Ignore(r => r.IsSystem);
            e.HasIndex(r => r.OrganizationId);
        });

        modelBuilder.Entity<StockWriteOff>(e => {
            e.ToTable("stock_write_offs");
            e.Ignore(w => w.IsDeleted);
            e.Ignore(w => w.IsCancelled);
            e.HasIndex(w => w.OrganizationId);
            e.HasMany(w => w.Lines).WithOne().HasForeignKey(l => l.StockWriteOffId);
        });

        modelBuilder.Entity<StockWriteOffLine>(e => {
            e.ToTable("stock_write_off_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<StockProduction>(e => {
            e.ToTable("stock_productions");
            e.Ignore(p => p.IsDeleted);
            e.Ignore(p => p.IsCancelled);
            e.HasIndex(p => p.OrganizationId);
            e.HasMany(p => p.Lines).WithOne().HasForeignKey(l => l.StockProductionId);
        });

        modelBuilder.Entity<StockProductionLine>(e => {
            e.ToTable("stock_production_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<Package>(e => {
            e.ToTable("packages");
            e.Ignore(p => p.IsDeleted);
            e.HasMany(p => p.Items).WithOne(i => i.Package).HasForeignKey(i => i.PackageId);
            e.HasMany(p => p.Totals).WithOne(t => t.Package).HasForeignKey(t => t.PackageId);
            e.HasMany(p => p.Expenses).WithOne().HasForeignKey(x => x.PackageId);
        });

        modelBuilder.Entity<PackageItem>(e => {
            e.ToTable("package_items");
            e.Property(pi => pi.Id).ValueGeneratedNever();
            e.HasIndex(pi => pi.SupplierId);
        });

        modelBuilder.Entity<PackageTotal>(e => {
            e.ToTable("package_totals");
            e.Property(pt => pt.Id).ValueGeneratedNever();
            // At most one total per currency in a package.
            e.HasIndex(pt => new { pt.PackageId, pt.CurrencyId }).IsUnique();
        });

        modelBuilder.Entity<LotOrigin>(e => {
            e.ToTable("lot_origins");
            // A lot is linked to a given package item at most once.
            e.HasIndex(lo => new { lo.LotId, lo.PackageItemId }).IsUnique();
        });

        modelBuilder.Entity<PurchaseExpenseConcept>(e => {
            e.ToTable("purchase_expense_concepts");
            e.Ignore(c => c.IsDeleted);
        });

        modelBuilder.Entity<Supplier>(e => {
            e.ToTable("suppliers");
            e.Ignore(s => s.IsDeleted);
        });

        modelBuilder.Entity<PackageExpense>(e => {
            e.ToTable("package_expenses");
            e.Property(pe => pe.Id).ValueGeneratedNever();
            e.HasIndex(pe => pe.ConceptId);
        });

        modelBuilder.Entity<CostSheet>(e => {
            e.ToTable("cost_sheets");
            e.Ignore(c => c.IsDeleted);
            e.Ignore(c => c.IsDraft);
            e.HasMany(c => c.Lines).WithOne().HasForeignKey(l => l.CostSheetId);
            e.HasMany(c => c.Rates).WithOne().HasForeignKey(r => r.CostSheetId);
            e.HasIndex(c => new { c.OrganizationId, c.ProductId, c.IsCurrent });
            e.HasIndex(c => new { c.OrganizationId, c.Status });
        });

        modelBuilder.Entity<CostSheetRate>(e => {
            e.ToTable("cost_sheet_rates");
            e.Property(r => r.Id).ValueGeneratedNever();
            // At most one rate per currency in a cost sheet.
            e.HasIndex(r => new { r.CostSheetId, r.CurrencyId }).IsUnique();
        });

        modelBuilder.Entity<CostSheetLine>(e => {
            e.ToTable("cost_sheet_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            e.Ignore(l => l.IsNorm);
            e.Ignore(l => l.IsSalary);
            e.Ignore(l => l.UnitCost);
            e.HasIndex(l => l.ComponentSheetId);
        });

        modelBuilder.Entity<JobPosition>(e => {
            e.ToTable("job_positions");
            e.Ignore(p => p.IsDeleted);
            e.Ignore(p => p.HourlyWage);
            e.HasIndex(p => new { p.OrganizationId, p.Name });
        });

        modelBuilder.Entity<CostSheetExpenseRow>(e => {
            e.ToTable("cost_sheet_expense_rows");
            // At most one expense row per expense category in an organization.
            e.HasIndex(r => new { r.OrganizationId, r.ExpenseCategoryId }).IsUnique();
        });

        modelBuilder.Entity<CostSheetTag>(e => {
            e.ToTable("cost_sheet_tags");
            e.Ignore(t => t.IsDeleted);
            e.Property(t => t.Name).HasMaxLength(80);
            e.Property(t => t.Color).HasMaxLength(20);
            e.HasIndex(t => new { t.OrganizationId, t.Name });
        });

        modelBuilder.Entity<CostSheetTagLink>(e => {
            e.ToTable("cost_sheet_tag_links");
            // A tag is linked to a sheet at most once; the TagId index covers lookups from a tag
            // to its sheets.
            e.HasIndex(l => new { l.CostSheetId, l.TagId }).IsUnique();
            e.HasIndex(l => l.TagId);
        });

        modelBuilder.Entity<CashRegister>(e => {
            e.ToTable("cash_registers");
            e.Ignore(cr => cr.IsDeleted);
        });

        modelBuilder.Entity<Shift>(e => {
            e.ToTable("shifts");
            e.Ignore(s => s.IsDeleted);
            e.HasMany(s => s.CashCounts).WithOne(cc => cc.Shift).HasForeignKey(cc => cc.ShiftId);
        });

        modelBuilder.Entity<ShiftCashCount>(e => {
            e.ToTable("shift_cash_counts");
        });

        modelBuilder.Entity<Sale>(e => {
            e.ToTable("sales");
            e.Ignore(s => s.IsDeleted);
            e.Ignore(s => s.AmountPaid);
            e.Ignore(s => s.Balance);
            e.Ignore(s => s.IsFullyPaid);
            e.Ignore(s => s.PaymentState);
            // The unique IdempotencyKey makes the database reject a second insert of the same key
            // rather than store a duplicate sale.
            e.HasIndex(s => s.IdempotencyKey).IsUnique();
            // Enforced only once a sequence is assigned, and per device.
            e.HasIndex(s => new { s.OrganizationId, s.DeviceId, s.Sequence }).IsUnique().HasFilter("\"Sequence\" > 0");
            e.HasIndex(s => new { s.OrganizationId, s.CustomerId });
            e.HasIndex(s => new { s.OrganizationId, s.Fulfilment });
            e.HasMany(s => s.Items).WithOne(i => i.Sale).HasForeignKey(i => i.SaleId);
            e.HasMany(s => s.Payments).WithOne(p => p.Sale).HasForeignKey(p => p.SaleId);
        });

        modelBuilder.Entity<SaleItem>(e => {
            e.ToTable("sale_items");
            e.Property<decimal>(nameof(SaleItem.UnitsPerItem)).HasDefaultValue(1m);
        });

        modelBuilder.Entity<SalePayment>(e => {
            e.ToTable("sale_payments");
            e.Ignore(p => p.IsPendingConfirmation);
            e.Ignore(p => p.AmountInSaleCurrency);
            e.HasIndex(p => p.ShiftId);
            e.HasIndex(p => p.PaymentAccountId);
        });

        modelBuilder.Entity<Cancellation>(e => {
            e.ToTable("cancellations");
        });

        modelBuilder.Entity<PaymentAccount>(e => {
            e.ToTable("payment_accounts");
            e.Ignore(pa => pa.IsDeleted);
            e.HasIndex(pa => new { pa.OrganizationId, pa.IsDefault });
        });

        modelBuilder.Entity<ExpenseCategory>(e => {
            e.ToTable("expense_categories");
            e.Ignore(ec => ec.IsDeleted);
        });

        modelBuilder.Entity<Expense>(e => {
            e.ToTable("expenses");
            e.Ignore(ex => ex.IsDeleted);
            e.HasIndex(ex => ex.FixedSeriesId);
            e.Property<string>(nameof(Expense.Recurrence)).HasMaxLength(200).IsRequired(false);   // null on a one-off expense
        });

        modelBuilder.Entity<CashWithdrawal>(e => {
            e.ToTable("cash_withdrawals");
            e.Ignore(w => w.IsDeleted);
            e.Ignore(w => w.SignedAmount);
            e.Property<string>(nameof(CashWithdrawal.Reason)).HasMaxLength(200);
            e.HasIndex(w => w.ShiftId);
        });

        // Guid primary keys are assigned by the entities themselves, never by the database.
        foreach (var key in modelBuilder.Model.GetEntityTypes()
            .SelectMany(e => e.GetProperties())
            .Where(p => p.IsPrimaryKey() && p.ClrType == typeof(Guid)))
        {
            // With generation off, EF Core sends whatever Id the entity holds, so an entity that
            // never set its Id is inserted with an empty Guid.
            key.ValueGenerated = ValueGenerated.Never;
        }

        // Runs after all the mappings above, so every type configured here already exists in the
        // model when filters are added.
        ApplyQueryFilters(modelBuilder);
    }

    /// <summary>
    /// Types that carry soft-delete fields but must not get the SoftDelete filter applied by
    /// <see cref="ApplyQueryFilters"/>, on top of <see cref="NotSoftDeleteFiltered"/>.
    /// A derived context adds its own types here.
    /// </summary>
    protected virtual IReadOnlySet<Type> ExtraNotSoftDeleteFiltered => new HashSet<Type>();

    /// <summary>
    /// Adds the Tenant and SoftDelete filters to every entity type that has not declared them yet.
    /// A derived context can call it again after adding its own types without doubling filters, and
    /// a filter already declared under either name is kept as it is.
    /// </summary>
    protected void ApplyQueryFilters(ModelBuilder modelBuilder)
    {
        Expression<Func<Guid?>> organizationIdAccessor = () => OrgId; // captured — evaluated per query, not once at configuration time
        Expression<Func<bool>> isStrict = () => StrictTenancy;
        // The lambdas only serve to produce member expressions on this context; their bodies are
        // spliced into every filter built below.
        var gorgId = organizationIdAccessor.Body;
        var gIsStrict = isStrict.Body;
        var gThis = ((MemberExpression)gorgId).Expression; // the context instance the accessors above read from

        // The entity type list is copied before the loop, which configures the model that the list
        // comes from.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            var clrType = entityType.ClrType;
            var builder = modelBuilder.Entity(clrType);
            // Filter names already declared on this type; any name found here is left untouched.
            var declaredFilterKeys = entityType.GetDeclaredQueryFilters().Select(f => f.Key).ToHashSet();

            if (!declaredFilterKeys.Contains(TenantFilter))
            {
                var p = Expression.Parameter(clrType, "e");
                Expression? tenantPredicate = null;

                // A type with its own OrganizationId is compared directly; the conversion lets the
                // comparison work against the nullable accessor whether the column is Guid or
                // nullable Guid.
                if (entityType.FindProperty("OrganizationId") is not null)
                {
                    tenantPredicate = Expression.Equal(
                        Expression.Convert(Expression.Property(p, "OrganizationId"), typeof(Guid?)),
                        gorgId);
                }
                else if (ScopedThroughParent.TryGetValue(clrType, out var scopeThroughParent))
                {
                    // no OrganizationId of its own — scoped through its owning aggregate, whose soft-delete filter is ignored here
                    var parameter = Expression.Parameter(scopeThroughParent.Parent, "p");
                    // Builds p => p.Id == e.Key over the parent; for SaleItem this is p => p.Id ==
                    // e.SaleId over Sale.
                    var parentPredicate = Expression.Lambda(
                        Expression.Equal(
                            Expression.Property(parameter, "Id"),
                            Expression.Property(p, scopeThroughParent.Key)),
                        parameter);
                    // Builds this.Set<Parent>().IgnoreQueryFilters([SoftDelete]); the parent's
                    // Tenant filter still applies inside, so a child is visible exactly when its
                    // parent is in the current organization, even if that parent is soft-deleted.
                    var parentSet = Expression.Call(
                        IgnoreNamedFiltersMethod.MakeGenericMethod(scopeThroughParent.Parent),
                        Expression.Call(gThis, SetMethod.MakeGenericMethod(scopeThroughParent.Parent)),
                        Expression.Constant(new[] { SoftDeleteFilter }, typeof(IReadOnlyCollection<string>)));
                    // Wraps the whole check as Set<Parent>()...Any(p => p.Id == e.Key); Quote is
                    // needed because Queryable.Any takes an expression tree, not a delegate.
                    tenantPredicate = Expression.Call(AnyWithPredicateMethod.MakeGenericMethod(scopeThroughParent.Parent), parentSet, Expression.Quote(parentPredicate));
                }

                // Types with neither an OrganizationId nor an entry in ScopedThroughParent get no
                // tenant filter and are visible to every organization.
                if (tenantPredicate is not null)
                {
                    // The filter is (OrgId == null && !StrictTenancy) || predicate. With no
                    // organization and no strict tenancy, every row passes; with no organization
                    // under strict tenancy, only the predicate remains, which no row with a set
                    // OrganizationId matches; with an organization set, only that organization's
                    // rows pass.
                    var tenantFilter = Expression.OrElse(
                        Expression.AndAlso(
                            Expression.Equal(gorgId, Expression.Constant(null, typeof(Guid?))),
                            Expression.Not(gIsStrict)),
                        tenantPredicate);
                    // Registered under the Tenant name so IgnoreQueryFilters([TenantFilter]) can
                    // drop it without touching soft-delete.
                    builder.HasQueryFilter(TenantFilter, Expression.Lambda(tenantFilter, p));
                }
            }

            // Soft-delete filtering applies only where a DeletedAt property is mapped, excluding
            // both exclusion sets; ExtraNotSoftDeleteFiltered is read again for each type.
            if (!declaredFilterKeys.Contains(SoftDeleteFilter)
                && entityType.FindProperty("DeletedAt") is not null
                && !NotSoftDeleteFiltered.Contains(clrType)
                && !ExtraNotSoftDeleteFiltered.Contains(clrType))
            {
                var parameter = Expression.Parameter(clrType, "e");
                // Keeps rows whose DeletedAt is null; a deleted row stays hidden unless a query
                // ignores SoftDelete by name.
                builder.HasQueryFilter(SoftDeleteFilter, Expression.Lambda(
                    Expression.Equal(Expression.Property(parameter, "DeletedAt"), Expression.Constant(null, typeof(DateTime?))),
                    parameter));
            }
        }
    }

    /// <summary>
    /// Runs the same preparation steps as SaveChangesAsync but records no change-log rows and calls
    /// the base save directly rather than through PersistAsync.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Runs first so a new row with an empty OrganizationId receives the current organization
        // before PlaceUnplacedRows reads a cash register's OrganizationId.
        GuardTenantWrites();
        StampTimestamps();
        PlaceUnplacedRows();
        RoundDecimalsToScale();

        // Checked before saving because accepting changes afterwards marks entries Unchanged or
        // detaches deleted ones, and the check would then find nothing.
        var authorization = TouchesAuthorization();
        var result = base.SaveChanges(acceptAllChangesOnSuccess);
        // Fires only after the save has returned successfully; a save that throws skips it.
        if (authorization) AuthorizationChanged?.Invoke();
        return result;
    }

    /// <summary>
    /// Fires whenever a save touches a permission/role/user-role/user row, so anything that caches
    /// authorization can drop it.
    /// </summary>
    public static event Action? AuthorizationChanged;

    /// <summary>
    /// True when any pending UserRole, RolePermission, Role, Permission or User entry is added,
    /// modified or deleted; change-log rows never count.
    /// </summary>
    private bool TouchesAuthorization() =>
        ChangeTracker.Entries().Any(e =>
            e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
            && e.Entity is UserRole or RolePermission or Role or Permission or User);

    /// <summary>
    /// Guards tenancy, stamps timestamps, places unplaced rows and rounds decimals, then records the
    /// change-log rows (when a session or an actor is known and no remote changes are being applied)
    /// before handing the save to <see cref="PersistAsync"/>.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        GuardTenantWrites();
        StampTimestamps();
        PlaceUnplacedRows();
        RoundDecimalsToScale();

        // Change-log rows are added to the tracker here, after the preparation steps and before
        // the base save, so one save call writes both the data and its log.
        if ((session.IsAuthenticated || _actor is not null) && _applyingRemoteChanges == 0)
            await TrackChangeLogsAsync(cancellationToken);

        var authorization = TouchesAuthorization();
        // The base save is passed in as a delegate so a derived PersistAsync can invoke it inside
        // its own wrapper.
        var result = await PersistAsync(
            () => base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken),
            cancellationToken);
        if (authorization) AuthorizationChanged?.Invoke();
        return result;
    }

    /// <summary>
    /// Rounds every added or modified decimal property to its configured scale
    /// (<see cref="DecimalScale"/> when none is configured) before it reaches the database.
    /// </summary>
    private void RoundDecimalsToScale()
    {
        // Only added and modified entries are rounded; deleted rows keep their values.
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            foreach (var property in entry.Properties)
            {
                var clrType = property.Metadata.ClrType;
                if (clrType != typeof(decimal) && clrType != typeof(decimal?)) continue;

                // Null values of nullable decimals are skipped.
                if (property.CurrentValue is not decimal value) continue;

                // Example: with the default scale of 8, 1.234567895 becomes 1.23456790 and
                // -0.000000005 becomes -0.00000001, because midpoints round away from zero; a
                // property configured with scale 2 turns 2.345 into 2.35.
                var rounded = Math.Round(value,
                    property.Metadata.GetScale() ?? DecimalScale,
                    MidpointRounding.AwayFromZero);

                // Assigns only when rounding actually changed the value.
                if (rounded != value) property.CurrentValue = rounded;
            }
        }
    }

    // New lot movements and cash registers without a location get their organization's default
    // location; a movement's organization comes from its lot, tracked or stored.
    private void PlaceUnplacedRows()
    {
        // Maps lot id to organization. It is created only when the first unplaced movement
        // appears, so each lot is looked up at most once per save.
        Dictionary<Guid, Guid>? placements = null;

        // The added entries are copied first, since the loop queries the database and writes to
        // the entities it visits.
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
        {
            switch (entry.Entity)
            {
                // A movement whose LocationId is still Guid.Empty has no location yet.
                case LotMovement movement when movement.LocationId == Guid.Empty:
                {
                    placements ??= new();
                    if (!placements.TryGetValue(movement.LotId, out var organizationId))
                    {
                        // Looks at lots tracked in this context first, which covers a lot added in
                        // the same save; FirstOrDefault yields Guid.Empty when none is tracked.
                        var lot = ChangeTracker.Entries<Lot>().Where(l => l.Entity.Id == movement.LotId).Select(l => l.Entity.OrganizationId).FirstOrDefault();
                        if (lot == Guid.Empty)
                            organizationId = Set<Lot>().IgnoreQueryFilters([TenantFilter, SoftDeleteFilter]).Where(l => l.Id == movement.LotId).Select(l => l.OrganizationId).FirstOrDefault();
                        else
                            organizationId = lot;

                        // Cached even when the lookup found no lot, so later movements of the same
                        // lot reuse the result.
                        placements[movement.LotId] = organizationId;
                    }
                    // Example: two new movements for the same lot trigger one lookup, and both get
                    // DefaultLocation.IdFor of that lot's organization.
                    movement.LocationId = DefaultLocation.IdFor(organizationId);
                    break;
                }
                case CashRegister register when register.LocationId == Guid.Empty:
                    // A register uses its own OrganizationId; under strict tenancy
                    // GuardTenantWrites has already filled it if it was empty.
                    register.LocationId = DefaultLocation.IdFor(register.OrganizationId);
                    break;
            }
        }
    }

    private void StampTimestamps()
    {
        // Rows pulled from another installation keep the timestamps they arrived with.
        if (_applyingRemoteChanges > 0) return;

        // One UtcNow value is shared by every row in the save, so rows written together carry
        // identical stamps.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified).ToList())
        {
            // Only a non-nullable DateTime UpdatedAt is stamped; a nullable one is left alone.
            if (entry.Metadata.FindProperty("UpdatedAt")?.ClrType == typeof(DateTime))
            {
                var epochStamp = entry.Property("UpdatedAt").CurrentValue is DateTime current && current == default;
                // Modified rows always get a fresh UpdatedAt, while added rows get one only when
                // it is still default, so a value supplied on insert is kept.
                if (entry.State == EntityState.Modified || epochStamp)
                    entry.Property("UpdatedAt").CurrentValue = now;
            }

            if (entry.State == EntityState.Added && entry.Metadata.FindProperty("CreatedAt")?.ClrType == typeof(DateTime))
            {
                // CreatedAt is set only on insert and only when it is unset; this method never
                // changes a modified row's CreatedAt.
                if ((DateTime)entry.Property("CreatedAt").CurrentValue! == default)
                    entry.Property("CreatedAt").CurrentValue = now;
            }
        }
    }

    /// <summary>
    /// Marks a unit of work as pulled from another installation: no change-log rows are recorded and
    /// no timestamps are stamped — the rows arriving already carry their own. Nest-safe; each token
    /// releases its mark once.
    /// </summary>
    public IDisposable ApplyingRemoteChanges()
    {
        // Each call adds one level, and the counter returns to zero only after every token has
        // been disposed.
        _applyingRemoteChanges++;
        return new RemoteChangesScope(this);
    }

    private sealed class ActorScope : IDisposable
    {
        private readonly ValdarexDbContext owner;
        public ActorScope(ValdarexDbContext owner) => this.owner = owner;
        public void Dispose() => owner._actor = null;
    }

    private sealed class RemoteChangesScope : IDisposable
    {
        private readonly ValdarexDbContext owner;
        private bool _disposed;
        public RemoteChangesScope(ValdarexDbContext owner) => this.owner = owner;

        public void Dispose()
        {
            // Stops a second Dispose from decrementing again, which would end an outer scope
            // early.
            if (_disposed) return;
            _disposed = true;
            owner._applyingRemoteChanges--;
        }
    }

    /// <summary>
    /// The point where an asynchronous save reaches the database. Passes straight through unless a
    /// derived context wraps it, for instance in an execution strategy.
    /// </summary>
    protected virtual Task<int> PersistAsync(Func<Task<int>> save, CancellationToken cancellationToken) => save();

    private void GuardTenantWrites()
    {
        // Without strict tenancy, writes are not checked at all.
        if (!StrictTenancy) return;
        var organizationId = OrgId;
        // Every written row that carries an organization is checked against the current one.
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted).ToList())
        {
            // Rows without an OrganizationId column, including children scoped through a parent,
            // are not checked here.
            if (entry.Metadata.FindProperty("OrganizationId") is null) continue;

            // Under strict tenancy, a context with no organization cannot write any row that
            // carries an organization.
            if (organizationId is null)
                throw new CrossTenantWriteException($"{entry.Metadata.ClrType.Name} cannot be written without an organization.");

            var entityOrg = (Guid)entry.Property("OrganizationId").CurrentValue!;
            // A new row left with an empty organization takes the current one instead of failing;
            // modified or deleted rows get no such fill-in.
            if (entityOrg == Guid.Empty && entry.State == EntityState.Added)
            {
                entry.Property("OrganizationId").CurrentValue = organizationId.Value;
                continue;
            }

            // Example: a context scoped to organization A that saves an edited row whose
            // OrganizationId is B throws here, before anything reaches the database.
            if (entityOrg != organizationId.Value)
                throw new CrossTenantWriteException($"{entry.Metadata.ClrType.Name} {entityOrg} belongs to another organization.");
        }
    }

    private async Task TrackChangeLogsAsync(CancellationToken ct)
    {
        // Entries are ordered by SyncOrder.RankOf of the entity type name, and change-log rows are
        // added in that order.
        var entries = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .OrderBy(e => SyncOrder.RankOf(e.Entity.GetType().Name))
            .ToList();

        // Role and permission lookups run only when the save contains role grants.
        var grants = entries.Where(e => e.Entity is RolePermission).Select(e => (RolePermission)e.Entity).ToList();
        var systemRoles = new HashSet<Guid>();
        var keyById = new Dictionary<Guid, string>();
        if (grants.Count > 0)
        {
            var roleIds = grants.Select(g => g.RoleId).Distinct().ToList();
            // Soft-deleted roles are included, so a grant on a deleted system role is still
            // treated as a system grant; no tracking means the lookup adds nothing to the save.
            systemRoles = (await Set<Role>().IgnoreQueryFilters([SoftDeleteFilter]).AsNoTracking()
                .Where(r => roleIds.Contains(r.Id) && r.IsSystem)
                .Select(r => r.Id)
                .ToListAsync(ct)).ToHashSet();

            var permissionIds = grants.Select(g => g.PermissionId).Distinct().ToList();
            // Maps each granted permission id to its key; a grant whose permission is not found is
            // not logged.
            keyById = await Set<Permission>().AsNoTracking()
                .Where(p => permissionIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Key, ct);
        }

        // For modified entries, unloaded collections that SyncCoverage marks as part of the
        // aggregate are loaded so the children are in memory at serialization. The entries list
        // was built earlier, so rows loaded here are not logged themselves.
        foreach (var entry in entries.Where(e => e.State == EntityState.Modified))
        {
            foreach (var collection in entry.Collections)
            {
                if (collection.IsLoaded) continue;

                var property = collection.Metadata.PropertyInfo;
                if (property is null || !SyncCoverage.IsAggregateCollection(entry.Entity.GetType(), property.Name)) continue;

                await collection.LoadAsync(ct);
            }
        }

        // Delete-and-re-add pairs are settled first; consumed entries are skipped, and reinserted
        // ones are logged as updates.
        var (consumed, reinserted) = NetKeyedRows(entries);
        foreach (var entry in entries)
        {
            if (consumed.Contains(entry)) continue;
            // Example: a UserRole deleted and re-added with different values is logged once, as
            // Update; re-added unchanged, it is not logged at all.
            var operation = entry.State switch
            {
                EntityState.Deleted => SyncOperation.Delete,
                EntityState.Added when reinserted.Contains(entry) => SyncOperation.Update,
                EntityState.Added => SyncOperation.Create,
                _ => SyncOperation.Update,
            };

            // SyncableEntity rows are logged by their own Id and type name, bypassing the
            // row-type, append-only and special-case checks below.
            if (entry.Entity is SyncableEntity syncable)
            {
                Log(syncable.GetType().Name, syncable.Id, operation, SyncPayload.Serialize(syncable));
                continue;
            }

            var clrType = entry.Entity.GetType();
            // Non-syncable types that SyncCoverage does not list as row types are not logged.
            if (!SyncCoverage.IsRowType(clrType)) continue;

            // Append-only types are logged only when created; their edits and deletions are not.
            if (operation != SyncOperation.Create && SyncCoverage.AppendOnly.Contains(clrType))
                continue;

            switch (entry.Entity)
            {
                // Settings with Device scope are never logged, so they stay on this installation.
                case Setting { Scope: SettingScope.Device }:
                    continue;
                case UserRole userRole:
                    // UserRole has no Id column, so its log id is derived from the user id and
                    // role id.
                    Log(nameof(UserRole), SyncCoverage.DeriveId(nameof(UserRole), userRole.UserId, userRole.RoleId), operation, SyncPayload.Serialize(userRole));
                    continue;
                case RolePermission rolePermission:
                    // System roles are seeded everywhere at install, so their grants are not synced.
                    // Sent by KEY, never by PermissionId: permissions are seeded at install and never
                    // synced, so each installation has its own id table.
                    if (systemRoles.Contains(rolePermission.RoleId) || !keyById.TryGetValue(rolePermission.PermissionId, out var key))
                        continue;
                    // Both the derived id and the payload use the permission key; the payload is a
                    // RolePermissionGrant of role id and key, not the row itself.
                    Log(nameof(RolePermission), SyncCoverage.DeriveId(nameof(RolePermission), rolePermission.RoleId, key),
                        operation,
                        System.Text.Json.JsonSerializer.Serialize(new RolePermissionGrant(rolePermission.RoleId, key)));
                    continue;
            }

            // Every other row type is logged by the value of its Id column, which the tracker
            // still holds for deleted rows.
            Log(clrType.Name, (Guid)entry.Property("Id").CurrentValue!, operation, SyncPayload.Serialize(entry.Entity));
        }
    }

    /// <summary>
    /// Pairs each deleted row with a row added under the same key in the same save. Both are consumed
    /// when the re-added row carries the deleted one's values unchanged; otherwise only the deletion is
    /// consumed and the re-added row is returned to be logged as an update.
    /// </summary>
    private static (HashSet<EntityEntry> Consumed, HashSet<EntityEntry> Reinserted) NetKeyedRows(List<EntityEntry> entries)
    {
        var consumed = new HashSet<EntityEntry>();
        var reinserted = new HashSet<EntityEntry>();
        // Candidate deletions are non-syncable row types that have a primary key, indexed by
        // RowKey; when two deleted entries share a key, the first one is kept.
        var deleted = entries.Where(e => e.State == EntityState.Deleted && e.Entity is not SyncableEntity && SyncCoverage.IsRowType(e.Entity.GetType()))
            .Select(e => (Entry: e, Key: RowKey(e))).Where(x => x.Key != null).GroupBy(x => x.Key).ToDictionary(g => g.Key!, g => g.First().Entry);
        // With no deletions there is nothing to pair, and every entry is logged as its state says.
        if (deleted.Count == 0) return (consumed, reinserted);

        // Added entries are matched by the same RowKey; because the key starts with the type name,
        // only rows of the same type can pair.
        foreach (var insertion in entries.Where(e => e.State == EntityState.Added && e.Entity is not SyncableEntity))
        {
            var key = RowKey(insertion);
            if (key == null || !deleted.TryGetValue(key, out var old)) continue;

            // The deletion is consumed as soon as a matching insert exists, whatever the values.
            consumed.Add(old);
            // Compares every property of the new row with the deleted row's original value; a
            // RolePermission re-added with the same RoleId and PermissionId matches fully, so both
            // entries drop out.
            if (insertion.Properties.All(p => Equals(p.CurrentValue, old.Property(p.Metadata.Name).OriginalValue)))
                consumed.Add(insertion);
            else
                reinserted.Add(insertion);
        }

        return (consumed, reinserted);
    }

    internal static string? RowKey(EntityEntry entry)
    {
        var primaryKey = entry.Metadata.FindPrimaryKey();
        if (primaryKey == null) return null;

        // Example: a UserRole with UserId U and RoleId R gives "UserRole|U|R", and a type keyed by
        // Id alone gives "Type|Id"; values use their default string conversion.
        return entry.Metadata.ClrType.Name + "|" + string.Join("|", primaryKey.Properties.Select(p => entry.Property(p.Name).CurrentValue));
    }

    private void Log(string entityType, Guid entityId, SyncOperation operation, string payload)
    {
        // Without a signed-in session, a row logged inside ActingAs belongs to the actor.
        var org = session.IsAuthenticated ? session.OrganizationId : _actor?.Org ?? session.OrganizationId;
        // Device and user follow the same order as the organization: session first, then actor,
        // then the unauthenticated session's own values.
        var device = session.IsAuthenticated ? session.DeviceId : _actor?.Device ?? session.DeviceId;
        var user = session.IsAuthenticated ? session.UserId : _actor?.User ?? session.UserId;
        // The row is only added to the tracker; the save that called TrackChangeLogsAsync writes
        // it.
        ChangeLogs.Add(new ChangeLog {
            OrganizationId = org,
            EntityType = entityType,
            EntityId = entityId,
            Operation = operation,
            Payload = payload,
            DeviceId = device,
            UserId = user,
        });
    }
}
