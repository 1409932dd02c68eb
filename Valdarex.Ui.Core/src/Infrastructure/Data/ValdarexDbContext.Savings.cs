/*
 * Maps the application's entities to tables and adds two named query filters to each entity type
 * that lacks its own: a tenant filter and a soft-delete filter. Both filters read this context
 * instance's organization, which comes from the signed-in session or, when there is none, from
 * ScopeToOrganization. Every save runs the same steps in order: guard tenant writes, stamp
 * timestamps, fill in default locations and round decimals. After those steps only
 * SaveChangesAsync adds ChangeLog rows, ordered by sync rank, and only when an actor is known and
 * no remote batch is being applied. Both save paths persist and then raise AuthorizationChanged if
 * authorization rows were written. The disposable scopes returned by ActingAs and
 * ApplyingRemoteChanges set and reset the shared fields _actor and _applyingRemoteChanges.
 */
namespace Valdarex.Ui.Core.Infrastructure.Data;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valdarex.Audit.Entities;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Entities;
using Valdarex.Purchasing.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Services;
using Valdarex.Sync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

/// <summary>
/// The application's EF Core context: tenant-scoped, soft-delete-filtered persistence that logs
/// its changes for synchronization.
/// </summary>
public class ValdarexDbContext : DbContext
{
    /// <summary>
    /// Filter names used both to declare the filters and to set them aside one at a time with
    /// IgnoreQueryFilters. An entity that already declares a filter under one of these names keeps
    /// its own filter, because ApplyQueryFilters skips it.
    /// </summary>
    public const string TenantFilter = "Tenant";
    public const string SoftDeleteFilter = "SoftDelete";
    public const int DecimalPrecision = 28;
    /// <summary>
    /// Fallback scale for RoundDecimalsToScale when a decimal property has no configured scale.
    /// </summary>
    public const int DecimalScale = 8;

    /// <summary>
    /// Source of the organization, device and user whenever it reports IsAuthenticated; in that
    /// case it takes precedence over both the explicit scope and the actor.
    /// </summary>
    private readonly ISessionService session;
    /// <summary>
    /// Tenant used only when the session is not authenticated. ScopeToOrganization sets it and it
    /// is never cleared.
    /// </summary>
    private Guid? _explicitOrganization;
    /// <summary>
    /// Change-log attribution for saves without a signed-in session. A second ActingAs overwrites
    /// it, and disposing any ActorScope sets it back to null.
    /// </summary>
    private (Guid Organization, Guid Device, Guid User)? _actor;
    /// <summary>
    /// Counter rather than flag, so nested ApplyingRemoteChanges scopes work. While it is above
    /// zero, timestamps are not stamped and change logs are not written.
    /// </summary>
    private int _applyingRemoteChanges;

    /// <summary>
    /// Forwards to the protected constructor, which accepts the untyped options so a derived
    /// context can pass its own options type.
    /// </summary>
    public ValdarexDbContext(DbContextOptions<ValdarexDbContext> options, ISessionService session)
        : this((DbContextOptions)options, session)
    {
    }

    protected ValdarexDbContext(DbContextOptions options, ISessionService session)
        : base(options)
    {
        this.session = session;
    }

    /// <summary>
    /// The session wins when authenticated. Null means no tenant is known, which the tenant filter
    /// and GuardTenantWrites treat according to StrictTenancy.
    /// </summary>
    private Guid? OrgId => session.IsAuthenticated ? session.OrganizationId : _explicitOrganization;

    protected Guid? CurrentOrganizationId => OrgId;

    /// <summary>
    /// When false, a null organization turns tenant filtering off and skips write guarding. When
    /// true, a null organization yields no rows from tenant-filtered queries and makes any write to
    /// an organization-bearing row throw.
    /// </summary>
    protected virtual bool StrictTenancy => false;

    /// <summary>
    /// Scopes a context that has no signed-in session to one organization. A scope is set once per context.
    /// </summary>
    public void ScopeToOrganization(Guid organizationId)
    {
        // Guid.Empty is refused here because GuardTenantWrites reads an empty OrganizationId on a
        // new row as "not yet assigned".
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("An organization id is required.", nameof(organizationId));
        }

        // Repeating the same id is accepted. For example, scoping to A and then to A again passes,
        // while scoping to A and then to B throws.
        if (_explicitOrganization is { } current && current != organizationId)
        {
            throw new InvalidOperationException("This context is already scoped to another organization; a scope is set once per context.");
        }

        _explicitOrganization = organizationId;
    }

    /// <summary>
    /// Attributes the changes logged until the returned scope is disposed to the given organization,
    /// device and user.
    /// </summary>
    public IDisposable ActingAs(Guid organizationId, Guid deviceId, Guid? userId = null)
    {
        // A missing user is recorded as Guid.Empty, so Log writes Guid.Empty for the user rather
        // than falling back to the session's user.
        _actor = (organizationId, deviceId, userId ?? Guid.Empty);
        return new ActorScope(this);
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access, so every entity set comes from the model
    /// configured below.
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

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Each block below maps an entity to a snake_case table and adds its indexes. Ignore calls
        // leave computed properties out of the schema.
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<ChangeLog>(e =>
        {
            e.ToTable("change_log");
            e.HasIndex(c => new { c.OrganizationId, c.CreatedAt });
            e.HasIndex(c => new { c.OrganizationId, c.EntityType, c.EntityId, c.CreatedAt });
            // Unique so that each server-assigned sequence number appears at most once.
            e.HasIndex(c => c.ServerSequence).IsUnique();
        });

        modelBuilder.Entity<AuditLogEntry>(e =>
        {
            e.ToTable("audit_log_entries");
            e.HasIndex(a => new { a.OrganizationId, a.CreatedAt });
            e.HasIndex(a => new { a.OrganizationId, a.UserId });
            e.HasIndex(a => new { a.OrganizationId, a.Category });
        });

        modelBuilder.Entity<User>(e =>
        {
            e.ToTable("users");
            e.HasIndex(u => new { u.OrganizationId, u.Email }).IsUnique();
            // IsDeleted is not stored. Where the entity has a DeletedAt column, soft deletion is
            // filtered on that column instead.
            e.Ignore(u => u.IsDeleted);
        });

        modelBuilder.Entity<EmailDomain>(e =>
        {
            e.ToTable("email_domains");
            e.Ignore(d => d.Name);
            e.HasIndex(d => new { d.OrganizationId, d.Domain });
            e.Ignore(d => d.IsDeleted);
        });

        modelBuilder.Entity<Role>(e =>
        {
            e.ToTable("roles");
            e.Ignore(r => r.IsDeleted);
            // Ties each RolePermission to its Role through RoleId; ScopedThroughParent relies on
            // the same key.
            e.HasMany(r => r.RolePermissions).WithOne(rp => rp.Role).HasForeignKey(rp => rp.RoleId);
        });

        modelBuilder.Entity<Permission>(e =>
        {
            e.ToTable("permissions");
            e.HasIndex(p => p.Key).IsUnique();
        });

        modelBuilder.Entity<RolePermission>(e =>
        {
            e.ToTable("role_permissions");
            // Composite key with no surrogate id, which is why TrackChangeLogs logs grants under
            // an id derived from the role and permission key.
            e.HasKey(rp => new { rp.RoleId, rp.PermissionId });
        });

        modelBuilder.Entity<UserRole>(e =>
        {
            e.ToTable("user_roles");
            // Composite key; TrackChangeLogs derives a single id for the change log from the user
            // and role ids.
            e.HasKey(ur => new { ur.UserId, ur.RoleId });
        });

        modelBuilder.Entity<Brand>(e =>
        {
            e.ToTable("brands");
            e.Ignore(b => b.IsDeleted);
        });

        modelBuilder.Entity<Category>(e =>
        {
            e.ToTable("categories");
            e.Ignore(c => c.IsDeleted);
        });

        modelBuilder.Entity<Customer>(e =>
        {
            e.ToTable("customers");
            e.Ignore(c => c.IsDeleted);
            e.HasIndex(c => c.Name);
            e.HasIndex(c => c.Phone);
        });

        modelBuilder.Entity<UnitOfMeasure>(e =>
        {
            e.ToTable("units_of_measure");
            e.Ignore(u => u.IsDeleted);
            e.Property(u => u.AllowsDecimals).HasDefaultValue(false);
        });

        modelBuilder.Entity<Currency>(e =>
        {
            e.ToTable("currencies");
            e.Ignore(c => c.IsDeleted);
            e.Property(c => c.AllowsTransfer).HasDefaultValue(false);
            // A currency code may appear once per organization.
            e.HasIndex(c => new { c.OrganizationId, c.Code }).IsUnique();
        });

        modelBuilder.Entity<ExchangeRate>(e =>
        {
            e.ToTable("exchange_rates");
            // At most one rate per currency pair within an organization.
            e.HasIndex(er => new { er.OrganizationId, er.CurrencyId, er.BaseCurrencyId }).IsUnique();
        });

        modelBuilder.Entity<Product>(e =>
        {
            e.ToTable("products");
            e.Ignore(p => p.IsDeleted);
            e.Property(p => p.TracksStock).HasDefaultValue(true);
            e.HasMany(p => p.Prices).WithOne(pp => pp.Product).HasForeignKey(pp => pp.ProductId);
        });

        modelBuilder.Entity<ProductPrice>(e =>
        {
            e.ToTable("product_prices");
            // One price per product and currency.
            e.HasIndex(pp => new { pp.ProductId, pp.CurrencyId }).IsUnique();
        });

        modelBuilder.Entity<ProductImage>(e =>
        {
            e.ToTable("product_images");
            e.HasIndex(pi => pi.ProductId).IsUnique();
            // Together with the unique ProductId index, a product has at most one image, and
            // deleting the product deletes its image.
            e.HasOne<Product>().WithMany().HasForeignKey(pi => pi.ProductId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Setting>(e =>
        {
            e.ToTable("settings");
            // A setting is unique by organization, group, name, scope and scope id together.
            e.HasIndex(s => new { s.OrganizationId, s.Group, s.Name, s.Scope, s.ScopeId }).IsUnique();
        });

        modelBuilder.Entity<NotificationMute>(e =>
        {
            e.ToTable("notification_mutes");
            // One mute per user for a given alert and entity. The second index serves lookups by
            // entity alone.
            e.HasIndex(n => new { n.OrganizationId, n.AlertKey, n.EntityType, n.EntityId, n.UserId }).IsUnique();
            e.HasIndex(n => new { n.OrganizationId, n.EntityType, n.EntityId });
            e.Ignore(n => n.IsDeleted);
        });

        modelBuilder.Entity<Lot>(e =>
        {
            e.ToTable("lots");
            e.Ignore(l => l.IsDeleted);
            // Lot codes are unique within an organization, not across organizations.
            e.HasIndex(l => new { l.OrganizationId, l.Code }).IsUnique();
        });

        modelBuilder.Entity<LotMovement>(e =>
        {
            e.ToTable("lot_movements");
            e.HasIndex(lm => new { lm.LotId, lm.CreatedAt });
            e.HasIndex(lm => lm.LocationId);
        });

        modelBuilder.Entity<Location>(e =>
        {
            e.ToTable("locations");
            e.Ignore(l => l.IsDeleted);
            e.HasIndex(l => l.OrganizationId);
        });

        modelBuilder.Entity<StockTransfer>(e =>
        {
            e.ToTable("stock_transfers");
            e.Ignore(t => t.IsDeleted);
            e.HasIndex(t => t.OrganizationId);
            e.HasMany(t => t.Lines).WithOne().HasForeignKey(l => l.StockTransferId);
        });

        modelBuilder.Entity<StockTransferLine>(e =>
        {
            e.ToTable("stock_transfer_lines");
            // Line ids are supplied by the application when the line is created.
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<StockCount>(e =>
        {
            e.ToTable("stock_counts");
            e.Ignore(c => c.IsDeleted);
            e.HasIndex(c => c.OrganizationId);
            e.HasMany(c => c.Lines).WithOne().HasForeignKey(l => l.StockCountId);
        });

        modelBuilder.Entity<StockCountLine>(e =>
        {
            e.ToTable("stock_count_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<WriteOffReason>(e =>
        {
            e.ToTable("write_off_reasons");
            e.Ignore(r => r.IsSystem);
            e.HasIndex(r => r.OrganizationId);
        });

        modelBuilder.Entity<StockWriteOff>(e =>
        {
            e.ToTable("stock_write_offs");
            e.Ignore(w => w.IsDeleted);
            e.Ignore(w => w.IsCancelled);
            e.HasIndex(w => w.OrganizationId);
            e.HasMany(w => w.Lines).WithOne().HasForeignKey(l => l.StockWriteOffId);
        });

        modelBuilder.Entity<StockWriteOffLine>(e =>
        {
            e.ToTable("stock_write_off_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            e.HasIndex(l => l.LotId);
        });

        modelBuilder.Entity<Package>(e =>
        {
            e.ToTable("packages");
            e.Ignore(p => p.IsDeleted);
            e.HasMany(p => p.Items).WithOne(i => i.Package).HasForeignKey(i => i.PackageId);
            e.HasMany(p => p.Totals).WithOne(t => t.Package).HasForeignKey(t => t.PackageId);
            e.HasMany(p => p.Expenses).WithOne().HasForeignKey(x => x.PackageId);
        });

        modelBuilder.Entity<PackageItem>(e =>
        {
            e.ToTable("package_items");
            e.Property(pi => pi.Id).ValueGeneratedNever();
            e.HasIndex(pi => pi.SupplierId);
        });

        modelBuilder.Entity<PackageTotal>(e =>
        {
            e.ToTable("package_totals");
            e.Property(pt => pt.Id).ValueGeneratedNever();
            // A package holds one total per currency.
            e.HasIndex(pt => new { pt.PackageId, pt.CurrencyId }).IsUnique();
        });

        modelBuilder.Entity<LotOrigin>(e =>
        {
            e.ToTable("lot_origins");
            // A lot links to a given package item at most once.
            e.HasIndex(lo => new { lo.LotId, lo.PackageItemId }).IsUnique();
        });

        modelBuilder.Entity<PurchaseExpenseConcept>(e =>
        {
            e.ToTable("purchase_expense_concepts");
            e.Ignore(c => c.IsDeleted);
        });

        modelBuilder.Entity<Supplier>(e =>
        {
            e.ToTable("suppliers");
            e.Ignore(s => s.IsDeleted);
        });

        modelBuilder.Entity<PackageExpense>(e =>
        {
            e.ToTable("package_expenses");
            e.Property(pe => pe.Id).ValueGeneratedNever();
            e.HasIndex(pe => pe.ConceptId);
        });

        modelBuilder.Entity<CostSheet>(e =>
        {
            e.ToTable("cost_sheets");
            e.Ignore(c => c.IsDeleted);
            e.Ignore(c => c.IsDraft);
            e.HasMany(c => c.Lines).WithOne().HasForeignKey(l => l.CostSheetId);
            e.HasMany(c => c.Rates).WithOne().HasForeignKey(r => r.CostSheetId);
            // Supports finding a product's current cost sheet within an organization.
            e.HasIndex(c => new { c.OrganizationId, c.ProductId, c.IsCurrent });
            e.HasIndex(c => new { c.OrganizationId, c.Status });
        });

        modelBuilder.Entity<CostSheetRate>(e =>
        {
            e.ToTable("cost_sheet_rates");
            e.Property(r => r.Id).ValueGeneratedNever();
            // A cost sheet holds one rate per currency.
            e.HasIndex(r => new { r.CostSheetId, r.CurrencyId }).IsUnique();
        });

        modelBuilder.Entity<CostSheetLine>(e =>
        {
            e.ToTable("cost_sheet_lines");
            e.Property(l => l.Id).ValueGeneratedNever();
            // IsNorm, IsSalary and UnitCost are not stored columns.
            e.Ignore(l => l.IsNorm);
            e.Ignore(l => l.IsSalary);
            e.Ignore(l => l.UnitCost);
            e.HasIndex(l => l.ComponentSheetId);
        });

        modelBuilder.Entity<JobPosition>(e =>
        {
            e.ToTable("job_positions");
            e.Ignore(p => p.IsDeleted);
            e.Ignore(p => p.HourlyWage);
            e.HasIndex(p => new { p.OrganizationId, p.Name });
        });

        modelBuilder.Entity<CostSheetExpenseRow>(e =>
        {
            e.ToTable("cost_sheet_expense_rows");
            // One expense row per expense category in each organization.
            e.HasIndex(r => new { r.OrganizationId, r.ExpenseCategoryId }).IsUnique();
        });

        modelBuilder.Entity<CostSheetTag>(e =>
        {
            e.ToTable("cost_sheet_tags");
            e.Ignore(t => t.IsDeleted);
            e.Property(t => t.Name).HasMaxLength(80);
            e.Property(t => t.Color).HasMaxLength(20);
            e.HasIndex(t => new { t.OrganizationId, t.Name });
        });

        modelBuilder.Entity<CostSheetTagLink>(e =>
        {
            e.ToTable("cost_sheet_tag_links");
            // A tag is linked to a given sheet at most once. The separate TagId index serves
            // lookups by tag.
            e.HasIndex(l => new { l.CostSheetId, l.TagId }).IsUnique();
            e.HasIndex(l => l.TagId);
        });

        modelBuilder.Entity<CashRegister>(e =>
        {
            e.ToTable("cash_registers");
            e.Ignore(cr => cr.IsDeleted);
        });

        modelBuilder.Entity<Shift>(e =>
        {
            e.ToTable("shifts");
            e.Ignore(s => s.IsDeleted);
            e.HasMany(s => s.CashCounts).WithOne(cc => cc.Shift).HasForeignKey(cc => cc.ShiftId);
        });

        modelBuilder.Entity<ShiftCashCount>(e =>
        {
            e.ToTable("shift_cash_counts");
        });

        modelBuilder.Entity<Sale>(e =>
        {
            e.ToTable("sales");
            e.Ignore(s => s.IsDeleted);
            // Payment totals and state are not stored; only the sales columns and their payment
            // rows are.
            e.Ignore(s => s.AmountPaid);
            e.Ignore(s => s.Balance);
            e.Ignore(s => s.IsFullyPaid);
            e.Ignore(s => s.PaymentState);
            // A resubmitted sale with an idempotency key already stored fails at insert instead of
            // creating a second sale.
            e.HasIndex(s => s.IdempotencyKey).IsUnique();
            // Filtered unique index: only numbered sales take part. Two sales with Sequence 0 on
            // the same device both insert, while two with Sequence 5 conflict.
            e.HasIndex(s => new { s.OrganizationId, s.DeviceId, s.Sequence }).IsUnique().HasFilter("\"Sequence\" > 0");
            e.HasIndex(s => new { s.OrganizationId, s.CustomerId });
            e.HasIndex(s => new { s.OrganizationId, s.Fulfilment });
            e.HasMany(s => s.Items).WithOne(i => i.Sale).HasForeignKey(i => i.SaleId);
            e.HasMany(s => s.Payments).WithOne(p => p.Sale).HasForeignKey(p => p.SaleId);
        });

        modelBuilder.Entity<SaleItem>(e =>
        {
            e.ToTable("sale_items");
        });

        modelBuilder.Entity<SalePayment>(e =>
        {
            e.ToTable("sale_payments");
            e.Ignore(p => p.IsPendingConfirmation);
            // Not stored as a column.
            e.Ignore(p => p.AmountInSaleCurrency);
            e.HasIndex(p => p.ShiftId);
            e.HasIndex(p => p.PaymentAccountId);
        });

        modelBuilder.Entity<Cancellation>(e =>
        {
            e.ToTable("cancellations");
        });

        modelBuilder.Entity<PaymentAccount>(e =>
        {
            e.ToTable("payment_accounts");
            e.Ignore(pa => pa.IsDeleted);
            // Serves lookups of an organization's default payment account.
            e.HasIndex(pa => new { pa.OrganizationId, pa.IsDefault });
        });

        modelBuilder.Entity<ExpenseCategory>(e =>
        {
            e.ToTable("expense_categories");
            e.Ignore(ec => ec.IsDeleted);
        });

        modelBuilder.Entity<Expense>(e =>
        {
            e.ToTable("expenses");
            e.Ignore(ex => ex.IsDeleted);
        });

        // Guid keys are assigned by the application, never by the database.
        foreach (var property in modelBuilder.Model.GetEntityTypes()
                     .SelectMany(e => e.GetProperties())
                     .Where(p => p.IsPrimaryKey() && p.ClrType == typeof(Guid)))
        {
            // Runs after every entity block, so it covers each entity type, and each Guid part of
            // a composite key is included because IsPrimaryKey is checked per property.
            property.ValueGenerated = ValueGenerated.Never;
        }

        // Comes last so the filter pass sees every configured entity type and any filter already
        // declared on it.
        ApplyQueryFilters(modelBuilder);
    }

    /// <summary>
    /// Relates an entity type to the parent type that scopes it, for the entities that carry no
    /// organization id of their own. Their query filter walks the foreign key instead.
    /// </summary>
    public static readonly IReadOnlyDictionary<Type, (Type Parent, string ForeignKey)> ScopedThroughParent =
        new Dictionary<Type, (Type, string)>
        {
            // Each entry names the parent type and the foreign-key property on the child. For
            // example, a SaleItem is visible only while a Sale whose Id equals its SaleId is
            // visible under the Sale's own tenant filter.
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
        };

    /// <summary>
    /// The types that get no soft-delete filter, even though they have a <c>DeletedAt</c> column.
    /// </summary>
    public static readonly IReadOnlySet<Type> NotSoftDeleteFiltered =
        new HashSet<Type> { typeof(AuditLogEntry) };

    /// <summary>
    /// Finds the parameterless generic DbContext.Set&lt;T&gt;(), leaving aside the overload that
    /// takes a name. Single throws at type initialization if the match is not exactly one.
    /// </summary>
    private static readonly MethodInfo SetMethod = typeof(DbContext).GetMethods()
        .Single(m => m.Name == "Set" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

    /// <summary>
    /// Finds the IgnoreQueryFilters overload that takes filter names, so one named filter can be
    /// set aside while the others still apply.
    /// </summary>
    private static readonly MethodInfo IgnoreNamedFiltersMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Single(m => m.Name == "IgnoreQueryFilters"
                     && m.GetParameters().Length == 2
                     && m.GetParameters()[1].ParameterType == typeof(IReadOnlyCollection<string>));

    /// <summary>
    /// Finds Queryable.Any with a predicate; the predicate-less overload has one parameter.
    /// </summary>
    private static readonly MethodInfo AnyWithPredicateMethod = typeof(Queryable).GetMethods()
        .Single(m => m.Name == "Any" && m.GetParameters().Length == 2);

    /// <summary>
    /// The additions to <see cref="NotSoftDeleteFiltered"/> made by a derived context.
    /// </summary>
    protected virtual IReadOnlySet<Type> ExtraNotSoftDeleteFiltered => new HashSet<Type>();

    /// <summary>
    /// Applies the tenant and soft-delete query filters to every entity type that does not
    /// declare its own.
    /// </summary>
    protected void ApplyQueryFilters(ModelBuilder modelBuilder)
    {
        // Captures this context through lambdas so the filters refer to the context's members,
        // which EF evaluates for the instance running each query rather than the instance that
        // built the model.
        Expression<Func<Guid?>> org = () => this.OrgId;
        Expression<Func<bool>> strict = () => this.StrictTenancy;
        // The bodies are member accesses on the context: this.OrgId and this.StrictTenancy.
        var organizationAccess = org.Body;
        var strictMode = strict.Body;
        // The expression for the context itself. It is the instance on which the parent-scoped
        // filter calls Set<Parent>().
        var orgField = ((MemberExpression)organizationAccess).Expression;

        foreach (var entityType in modelBuilder.Model.GetEntityTypes().ToList())
        {
            var type = entityType.ClrType;
            var builder = modelBuilder.Entity(type);
            // Filters an entity already declares are kept, and the loop adds only those that are
            // missing.
            var filters = entityType.GetDeclaredQueryFilters().Select(f => f.Key).ToHashSet();

            // Tenant filter: (current organization is null and strict mode is off) or row's organization matches.
            if (!filters.Contains(TenantFilter))
            {
                var parameter = Expression.Parameter(type, "e");
                Expression? scoped = null;

                // Rows that carry their own OrganizationId compare it, widened to Guid?, with the
                // current organization. Against a null organization this comparison is false.
                if (entityType.FindProperty(nameof(Valdarex.Sync.SyncableEntity.OrganizationId)) is not null)
                {
                    scoped = Expression.Equal(
                        Expression.Convert(
                            Expression.Property(parameter, nameof(Valdarex.Sync.SyncableEntity.OrganizationId)),
                            typeof(Guid?)),
                        organizationAccess);
                }
                else if (ScopedThroughParent.TryGetValue(type, out var through))
                {
                    // Scoped through its parent's organization. Only the parent's soft-delete filter
                    // is set aside, so the rows of a deleted parent stay in scope.
                    var parent = Expression.Parameter(through.Parent, "p");
                    // Builds p => p.Id == e.<ForeignKey> over the parent type.
                    var parentIdEqualsFk = Expression.Lambda(
                            Expression.Equal(
                                Expression.Property(parent, nameof(Valdarex.Sync.SyncableEntity.Id)),
                                Expression.Property(parameter, through.ForeignKey)),
                            parent);
                    // Builds this.Set<Parent>().IgnoreQueryFilters(["SoftDelete"]). The parent set
                    // keeps its tenant filter, and that is what scopes the child.
                    var parentsInScope = Expression.Call(
                        IgnoreNamedFiltersMethod.MakeGenericMethod(through.Parent),
                        Expression.Call(orgField, SetMethod.MakeGenericMethod(through.Parent)),
                        Expression.Constant(new[] { SoftDeleteFilter }, typeof(IReadOnlyCollection<string>)));
                    // Any with the quoted predicate gives an existence check against the parent
                    // table. Quote is needed because Queryable.Any takes an expression tree, not a
                    // delegate.
                    scoped = Expression.Call(AnyWithPredicateMethod.MakeGenericMethod(through.Parent), parentsInScope, Expression.Quote(parentIdEqualsFk));
                }

                // Entities with neither an OrganizationId nor a parent entry get no tenant filter
                // at all.
                if (scoped is not null)
                {
                    // Open access applies only when no organization is known and strict mode is
                    // off. With organization null and StrictTenancy false every row passes; with
                    // organization X only X's rows pass.
                    var unscoped = Expression.AndAlso(
                        Expression.Equal(organizationAccess, Expression.Constant(null, typeof(Guid?))),
                        Expression.Not(strictMode));
                    // The unscoped test sits on the left of OrElse, so a known organization always
                    // falls through to the scoped comparison.
                    builder.HasQueryFilter(TenantFilter, Expression.Lambda(Expression.OrElse(unscoped, scoped), parameter));
                }
            }

            // Soft delete filter: only entities with a DeletedAt column that are not exempted.
            if (!filters.Contains(SoftDeleteFilter)
                && entityType.FindProperty(nameof(Valdarex.Sync.SyncableEntity.DeletedAt)) is not null
                && !NotSoftDeleteFiltered.Contains(type)
                && !ExtraNotSoftDeleteFiltered.Contains(type))
            {
                var parameter = Expression.Parameter(type, "e");
                // Keeps rows whose DeletedAt is null. The constant is typed DateTime?, so
                // DeletedAt has to be a DateTime? for this expression to build.
                builder.HasQueryFilter(SoftDeleteFilter, Expression.Lambda(
                    Expression.Equal(
                        Expression.Property(parameter, nameof(Valdarex.Sync.SyncableEntity.DeletedAt)),
                        Expression.Constant(null, typeof(DateTime?))),
                    parameter));
            }
        }
    }

    /// <summary>
    /// Guards tenant writes, stamps timestamps, places unplaced rows and rounds decimals before
    /// saving, and raises <see cref="AuthorizationChanged"/> afterwards when the save touched
    /// authorization data.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Order matters: the guard fills in a missing OrganizationId on new rows before
        // PlaceUnplacedRows reads a register's organization. Rounding then runs on the final
        // values.
        GuardTenantWrites();
        StampTimestamps();
        PlaceUnplacedRows();
        RoundDecimalsToScale();
        // Read before saving, because a successful save with acceptAllChangesOnSuccess moves
        // entries to Unchanged or detaches them and the test would no longer see them.
        var touchesAuthorization = TouchesAuthorization();
        // This synchronous path writes no ChangeLog rows; only SaveChangesAsync adds them.
        var saved = base.SaveChanges(acceptAllChangesOnSuccess);
        if (touchesAuthorization)
        {
            // The event is static, so its handlers run after an authorization-touching save in any
            // instance of this context.
            AuthorizationChanged?.Invoke();
        }
        return saved;
    }

    /// <summary>
    /// Fires after a save that wrote a grant, a role, a permission or a user, so anything
    /// holding already-resolved permissions can let them go.
    /// </summary>
    public static event Action? AuthorizationChanged;

    /// <summary>
    /// True when any added, modified or deleted entry is a user, role, permission, role grant or
    /// user-role link.
    /// </summary>
    private bool TouchesAuthorization() => ChangeTracker.Entries().Any(
        e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted
             && e.Entity is UserRole or RolePermission or Role or Permission or User);

    /// <inheritdoc />
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        GuardTenantWrites();
        StampTimestamps();
        PlaceUnplacedRows();
        RoundDecimalsToScale();
        // Change logs need someone to attribute them to, either the session or an ActingAs scope.
        // They are not written while remote changes are being applied.
        if ((session.IsAuthenticated || _actor is not null) && _applyingRemoteChanges == 0)
        {
            // The ChangeLog rows join the tracker before the base save, so they are committed in
            // the same save as the changes they describe.
            await TrackChangeLogsAsync(cancellationToken);
        }
        var touchesAuthorization = TouchesAuthorization();
        // The base save is passed as a delegate so a derived context can run code around the
        // write.
        var saved = await PersistAsync(() => base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken), cancellationToken);
        if (touchesAuthorization)
        {
            AuthorizationChanged?.Invoke();
        }
        return saved;
    }

    /// <summary>
    /// Rounds decimal values to their column's scale (8 when none is configured) before they
    /// are persisted. Values already at scale are left exactly as they are.
    /// </summary>
    private void RoundDecimalsToScale()
    {
        // Only added and modified entries are rounded; deleted rows keep their values.
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            foreach (var property in entry.Properties)
            {
                var clrType = property.Metadata.ClrType;
                if (clrType != typeof(decimal) && clrType != typeof(decimal?))
                {
                    continue;
                }

                // Also skips null values of decimal? properties.
                if (property.CurrentValue is not decimal value)
                {
                    continue;
                }

                // Uses the column's scale, or 8 when none is set. With scale 8, 1.123456789
                // becomes 1.12345679; with scale 2, 2.345 becomes 2.35, because midpoints round
                // away from zero.
                var rounded = Math.Round(value, property.Metadata.GetScale() ?? DecimalScale, MidpointRounding.AwayFromZero);
                // Writes back only when rounding changed the value, so an untouched property is
                // not reassigned.
                if (rounded != value)
                {
                    property.CurrentValue = rounded;
                }
            }
        }
    }

    /// <summary>
    /// Gives new rows whose LocationId is Guid.Empty the location that DefaultLocation.IdFor
    /// returns for their organization.
    /// </summary>
    private void PlaceUnplacedRows()
    {
        // Lazily created cache from lot id to organization, so several movements of one lot look
        // up its organization only once per save.
        Dictionary<Guid, Guid>? lotOrganizations = null;

        foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
        {
            switch (entry.Entity)
            {
                case LotMovement movement when movement.LocationId == Guid.Empty:
                    lotOrganizations ??= new Dictionary<Guid, Guid>();
                    // The tracked lot is used only when its OrganizationId is set. Otherwise the
                    // database is read with both filters set aside, so a lot in any organization,
                    // or a soft-deleted one, is still found.
                    if (!lotOrganizations.TryGetValue(movement.LotId, out var organizationId))
                    {
                        // A lot saved in the same batch is found among the tracked entries;
                        // otherwise its organization is read from the database.
                        organizationId = ChangeTracker.Entries<Lot>()
                                             .Where(l => l.Entity.Id == movement.LotId)
                                             .Select(l => l.Entity.OrganizationId)
                                             .FirstOrDefault()
                                         is { } tracked && tracked != Guid.Empty
                            ? tracked
                            : Set<Lot>().IgnoreQueryFilters([TenantFilter, SoftDeleteFilter])
                                .Where(l => l.Id == movement.LotId)
                                .Select(l => l.OrganizationId)
                                .FirstOrDefault();
                        // If neither the tracker nor the database has the lot, FirstOrDefault
                        // yields Guid.Empty, and that value is cached and passed to IdFor.
                        lotOrganizations[movement.LotId] = organizationId;
                    }

                    movement.LocationId = DefaultLocation.IdFor(organizationId);
                    break;
                case CashRegister register when register.LocationId == Guid.Empty:
                    // Uses the register's own OrganizationId, which GuardTenantWrites may already
                    // have filled in for a new row.
                    register.LocationId = DefaultLocation.IdFor(register.OrganizationId);
                    break;
            }
        }
    }

    /// <summary>
    /// Stamps <see cref="Valdarex.Sync.SyncableEntity.UpdatedAt"/> for insert/update and
    /// <see cref="Valdarex.Sync.SyncableEntity.CreatedAt"/> for insert. Skipped while a remote batch
    /// is being applied: the change arrives carrying the authoring device's own stamps.
    /// </summary>
    private void StampTimestamps()
    {
        // A remote batch keeps its original CreatedAt and UpdatedAt untouched.
        if (_applyingRemoteChanges > 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified).ToList())
        {
            // Only when the row declares a DateTime UpdatedAt.
            var updatedAt = entry.Metadata.FindProperty(nameof(Valdarex.Sync.SyncableEntity.UpdatedAt));
            // Only a non-nullable DateTime UpdatedAt is handled; DateTime? UpdatedAt properties
            // are left alone.
            if (updatedAt?.ClrType == typeof(DateTime))
            {
                var current = (DateTime)entry.Property(nameof(Valdarex.Sync.SyncableEntity.UpdatedAt)).CurrentValue!;
                // Modified rows are always restamped, while added rows keep a preset UpdatedAt. A
                // new row created with UpdatedAt left at default gets now; one created with a set
                // value keeps it.
                if (entry.State == EntityState.Modified || current == default)
                {
                    entry.Property(nameof(Valdarex.Sync.SyncableEntity.UpdatedAt)).CurrentValue = now;
                }
            }

            if (entry.State == EntityState.Added)
            {
                var createdAt = entry.Metadata.FindProperty(nameof(Valdarex.Sync.SyncableEntity.CreatedAt));
                // CreatedAt is set only on insert and only when it is still default, so a
                // caller-supplied creation time is kept.
                if (createdAt is not null && createdAt.ClrType == typeof(DateTime) && (DateTime)entry.Property(nameof(Valdarex.Sync.SyncableEntity.CreatedAt)).CurrentValue! == default)
                {
                    entry.Property(nameof(Valdarex.Sync.SyncableEntity.CreatedAt)).CurrentValue = now;
                }
            }
        }
    }

    /// <summary>
    /// Marks the saves made until the returned scope is disposed as the application of remote
    /// changes: they are neither stamped nor logged again.
    /// </summary>
    public IDisposable ApplyingRemoteChanges()
    {
        // Nested calls raise the count, for example to 2, and stamping and logging resume only
        // after both scopes are disposed and the count is back to 0.
        _applyingRemoteChanges++;
        return new RemoteChangesScope(this);
    }

    /// <summary>
    /// Runs the write; a derived context may wrap it.
    /// </summary>
    protected virtual Task<int> PersistAsync(Func<Task<int>> save, CancellationToken cancellationToken)
        => save();

    /// <summary>
    /// Checks tenant ownership of every written row that has an OrganizationId, and fills in the
    /// organization for new rows that have none.
    /// </summary>
    private void GuardTenantWrites()
    {
        // Only contexts with strict tenancy check their writes. Every written row that carries an
        // organization must belong to the current one; a new row without one is given it.
        if (!StrictTenancy)
        {
            return;
        }

        // Read once, so all entries in the save are checked against the same organization.
        var current = OrgId;
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted).ToList())
        {
            // Entities without an OrganizationId property, such as those scoped through a parent,
            // are not checked here.
            if (entry.Metadata.FindProperty(nameof(Valdarex.Sync.SyncableEntity.OrganizationId)) is null)
            {
                continue;
            }

            // Throws only once a row with an OrganizationId is found, so strict mode without an
            // organization can still save rows that have none.
            if (current is null)
            {
                throw new CrossTenantWriteException($"{entry.Metadata.ClrType.Name} cannot be written without an organization.");
            }

            var organizationId = (Guid)entry.Property(nameof(Valdarex.Sync.SyncableEntity.OrganizationId)).CurrentValue!;
            // Only an added row with Guid.Empty is adopted into the current organization. For
            // example, with current X, a modified row carrying Guid.Empty throws, as does a
            // deleted row carrying Y.
            if (organizationId == Guid.Empty && entry.State == EntityState.Added)
            {
                entry.Property(nameof(Valdarex.Sync.SyncableEntity.OrganizationId)).CurrentValue = current.Value;
            }
            else if (organizationId != current.Value)
            {
                throw new CrossTenantWriteException($"{entry.Metadata.ClrType.Name} {organizationId} belongs to another organization.");
            }
        }
    }

    /// <summary>
    /// Adds one ChangeLog per written row that the sync covers, with a payload. Grants and
    /// user-role links are logged under derived ids.
    /// </summary>
    private async Task TrackChangeLogsAsync(CancellationToken ct)
    {
        // Parents before children, so a batch that creates both applies cleanly on the other side.
        var entries = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .OrderBy(e => SyncOrder.RankOf(e.Entity.GetType().Name))
            .ToList();

        // Grants are resolved before the loop: which roles are system roles, and each permission's
        // key.
        var grants = entries.Where(e => e.Entity is RolePermission).Select(e => (RolePermission)e.Entity).ToList();
        var systemRoles = new HashSet<Guid>();
        var permissionKeys = new Dictionary<Guid, string>();
        if (grants.Count > 0)
        {
            var roleIds = grants.Select(g => g.RoleId).Distinct().ToList();
            // The soft-delete filter is set aside so grants of a deleted system role are still
            // recognized. AsNoTracking keeps the looked-up roles out of the tracker that is being
            // logged.
            systemRoles = (await Set<Role>().IgnoreQueryFilters([SoftDeleteFilter]).AsNoTracking()
                .Where(r => roleIds.Contains(r.Id) && r.IsSystem)
                .Select(r => r.Id)
                .ToListAsync(ct)).ToHashSet();
            var permissionIds = grants.Select(g => g.PermissionId).Distinct().ToList();
            // Maps permission id to key for use in the grant payload and its derived id.
            permissionKeys = await Set<Permission>().AsNoTracking().Where(p => permissionIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Key, ct);
        }

        foreach (var entry in entries)
        {
            // Only added, modified and deleted entries are in the list, so every other state maps
            // to Delete here.
            var op = entry.State switch
            {
                EntityState.Added => SyncOperation.Create,
                EntityState.Modified => SyncOperation.Update,
                _ => SyncOperation.Delete,
            };

            // Syncable entities are logged under their own id with their own payload.
            if (entry.Entity is SyncableEntity syncable)
            {
                Log(syncable.GetType().Name, syncable.Id, op, SyncPayload.Serialize(syncable));
                continue;
            }

            var type = entry.Entity.GetType();
            // Rows of types the sync does not cover are not logged.
            if (!SyncCoverage.IsRowType(type))
            {
                continue;
            }

            // Append-only rows are logged only when they are created.
            if (op != SyncOperation.Create && SyncCoverage.AppendOnly.Contains(type))
            {
                continue;
            }

            // Settings of this scope stay local and are not synced.
            if (entry.Entity is Setting setting && setting.Scope == SettingScope.Device)
            {
                continue;
            }

            // A user's role has a composite key, so its id is derived from the pair.
            if (entry.Entity is UserRole userRole)
            {
                // The user and role ids together produce one id for the link.
                Log(nameof(UserRole), SyncCoverage.DeriveId(nameof(UserRole), userRole.UserId, userRole.RoleId), op, SyncPayload.Serialize(userRole));
                continue;
            }

            // Grants of system roles are not synced; the others are keyed by the permission's key.
            if (entry.Entity is RolePermission grant)
            {
                // A grant is skipped when its role is a system role or when its permission was not
                // found by the lookup above.
                if (systemRoles.Contains(grant.RoleId) || !permissionKeys.TryGetValue(grant.PermissionId, out var key))
                {
                    continue;
                }

                // The payload carries the role id and the permission key instead of the permission
                // id.
                Log(nameof(RolePermission), SyncCoverage.DeriveId(nameof(RolePermission), grant.RoleId, key), op, System.Text.Json.JsonSerializer.Serialize(new RolePermissionGrant(grant.RoleId, key)));
                continue;
            }

            // Any remaining covered row is logged under its Id property and its serialized entity.
            Log(
                type.Name,
                (Guid)entry.Property(nameof(Valdarex.Sync.SyncableEntity.Id)).CurrentValue!,
                op,
                SyncPayload.Serialize(entry.Entity));
        }
    }

    /// <summary>
    /// Attribution takes the session when it is authenticated, then the ActingAs actor, then the
    /// session's own values. For example, with no session and actor (O, D, null), the log records
    /// O, D and Guid.Empty.
    /// </summary>
    private void Log(string entityType, Guid entityId, SyncOperation operation, string payload)
    {
        // Without a signed-in session the change is attributed to the actor set by ActingAs.
        ChangeLogs.Add(new ChangeLog
        {
            OrganizationId = session.IsAuthenticated ? session.OrganizationId : _actor?.Organization ?? session.OrganizationId,
            EntityType = entityType,
            EntityId = entityId,
            Operation = operation,
            Payload = payload,
            DeviceId = session.IsAuthenticated ? session.DeviceId : _actor?.Device ?? session.DeviceId,
            UserId = session.IsAuthenticated ? session.UserId : _actor?.User ?? session.UserId,
        });
    }

    /// <summary>
    /// Clears the actor set by ActingAs when disposed.
    /// </summary>
    private sealed class ActorScope : IDisposable
    {
        private readonly ValdarexDbContext _owner;

        public ActorScope(ValdarexDbContext owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Clears the actor unconditionally, so disposing twice has the same effect as
            // disposing once.
            _owner._actor = null;
        }
    }

    /// <summary>
    /// Ends one ApplyingRemoteChanges scope when disposed.
    /// </summary>
    private sealed class RemoteChangesScope : IDisposable
    {
        private readonly ValdarexDbContext _owner;
        private bool _disposed;

        public RemoteChangesScope(ValdarexDbContext owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The flag makes a repeated Dispose a no-op, so one scope decrements the counter only
            // once and cannot end an outer scope early.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _owner._applyingRemoteChanges--;
        }
    }
}
