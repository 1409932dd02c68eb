/*
 * Builds the full local schema in one Up step. Each table is created before any table whose
 * foreign keys point at it, and every index is added after the last table. Guids, dates and
 * decimals are stored as TEXT, while booleans and enum-like values are stored as INTEGER. Most
 * tables carry OrganizationId and most carry CreatedAt; child line tables often hold only their
 * parent's id. Foreign keys mostly cascade, so deleting a sale, package, product, shift or cost
 * sheet also deletes its dependent rows. Unique indexes, some over nullable columns and one
 * filtered, enforce the per-organisation uniqueness rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Valdarex.Ui.Core.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        public InitialCreate() { }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UserId and DeviceId are required but are not foreign keys, so the database does not
            // tie an entry to an existing user or device. Category is stored as an integer.
            // EntityType, EntityId and Metadata are all optional, so an entry can name no entity
            // at all.
            migrationBuilder.CreateTable(
                name: "audit_log_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    Summary = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: true),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Metadata = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // As with every single-column Id key in this schema, no default value is
                    // declared, so each Guid must be supplied when the row is inserted.
                    table.PrimaryKey("PK_audit_log_entries", x => x.Id);
                });

            // Brands matter to the schema only through products.BrandId, an optional foreign key
            // declared further down with no delete action. That is why this table has to exist
            // before products is created.
            migrationBuilder.CreateTable(
                name: "brands",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_brands", x => x.Id);
                });

            // LocationId is required but is not declared as a foreign key to locations. Shifts
            // name a register only through their own CashRegisterId column, which also has no key.
            migrationBuilder.CreateTable(
                name: "cash_registers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_registers", x => x.Id);
                });

            // Amount and AppliedRate are required TEXT decimals and IsDeposit is a required
            // INTEGER flag. Reason carries a 200-character limit in the model while its store type
            // stays TEXT. ShiftId gets an index further down but no foreign key to shifts.
            migrationBuilder.CreateTable(
                name: "cash_withdrawals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CancelledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeposit = table.Column<bool>(type: "INTEGER", nullable: false),
                    AppliedRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_withdrawals", x => x.Id);
                });

            // Categories are referenced only by the optional products.CategoryId key, which
            // declares no delete action, so removing a category does not cascade into products.
            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_categories", x => x.Id);
                });

            // Each row stores the full Payload as required text plus optional FieldChanges.
            // DeviceId, UserId and ProtocolVersion are required. There is no UpdatedAt or
            // DeletedAt column, and SyncedAt, ServerAppliedAt and ServerSequence are nullable, so
            // a row can be written before any of them is known.
            migrationBuilder.CreateTable(
                name: "change_log",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Operation = table.Column<int>(type: "INTEGER", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    FieldChanges = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProtocolVersion = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ServerAppliedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ServerSequence = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_change_log", x => x.Id);
                });

            // Row is nullable and there is no DeletedAt. A unique index added later allows at most
            // one row per organisation and expense category, so a second insert for the same pair
            // is rejected rather than adding a row.
            migrationBuilder.CreateTable(
                name: "cost_sheet_expense_rows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExpenseCategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Row = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_sheet_expense_rows", x => x.Id);
                });

            // Both CostSheetId and TagId are plain Guid columns with no foreign keys, so deleting
            // a sheet or a tag leaves its link rows in place. A unique pair index added later
            // blocks duplicate links.
            migrationBuilder.CreateTable(
                name: "cost_sheet_tag_links",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CostSheetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TagId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_sheet_tag_links", x => x.Id);
                });

            // Name carries an 80-character limit and Color a 20-character limit in the model,
            // while both stay TEXT in storage. The (OrganizationId, Name) index added later is not
            // unique, so two tags in one organisation may share a name.
            migrationBuilder.CreateTable(
                name: "cost_sheet_tags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Color = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_sheet_tags", x => x.Id);
                });

            // Every pricing input is its own nullable decimal or percent column. Kind, Status,
            // IsCurrent, VersionNumber, TotalCost and NotApplicable are required. ProductId is
            // optional, and PreviousVersionId holds another sheet's id without a foreign key.
            // Lines and rates cascade from this table once they are created.
            migrationBuilder.CreateTable(
                name: "cost_sheets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    IsCurrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    VersionNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    PreviousVersionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PublishedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastPrintedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BaseCurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MonthlyVolume = table.Column<decimal>(type: "TEXT", nullable: true),
                    CapacityUtilizationPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    AveragePeriodMonths = table.Column<int>(type: "INTEGER", nullable: true),
                    PeriodFrom = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PeriodTo = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    VacationPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    PayrollTaxPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    OverheadSalarySharePercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    ProductionOverheadPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    AdminOverheadPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    DistributionOverheadPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    SalesTaxPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    MarginPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    SuggestedPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    AdjustedUnitPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    TotalCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    NotApplicable = table.Column<int>(type: "INTEGER", nullable: false),
                    ReferencePrices = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    PreparedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PreparedByName = table.Column<string>(type: "TEXT", nullable: true),
                    PreparedByPosition = table.Column<string>(type: "TEXT", nullable: true),
                    ApprovedByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ApprovedByName = table.Column<string>(type: "TEXT", nullable: true),
                    ApprovedByPosition = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_sheets", x => x.Id);
                });

            // AllowsTransfer has a database default of false, so a row inserted without that
            // column reads as false. This table must exist before exchange_rates, whose two
            // foreign keys both point here. Code is later made unique per organisation.
            migrationBuilder.CreateTable(
                name: "currencies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Symbol = table.Column<string>(type: "TEXT", nullable: false),
                    Decimals = table.Column<int>(type: "INTEGER", nullable: false),
                    IsBase = table.Column<bool>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false),
                    AllowsTransfer = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_currencies", x => x.Id);
                });

            // Name is the only required contact field; Phone, Email and Notes may be null. The
            // later indexes on Name and on Phone are single-column and not unique, and neither
            // includes OrganizationId.
            migrationBuilder.CreateTable(
                name: "customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customers", x => x.Id);
                });

            // The (OrganizationId, Domain) index added later is not unique, so the schema lets the
            // same domain be stored more than once in one organisation.
            migrationBuilder.CreateTable(
                name: "email_domains",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Domain = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_email_domains", x => x.Id);
                });

            // Expenses point here through a cascading key, so deleting a category also deletes
            // every expense filed under it. cost_sheet_expense_rows also holds an
            // ExpenseCategoryId, but without a foreign key.
            migrationBuilder.CreateTable(
                name: "expense_categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_expense_categories", x => x.Id);
                });

            // MonthlySalary and MonthlyHours are both required decimals. CurrencyId is required
            // but is not a foreign key, and the (OrganizationId, Name) index added later is not
            // unique.
            migrationBuilder.CreateTable(
                name: "job_positions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    MonthlySalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    MonthlyHours = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_positions", x => x.Id);
                });

            // Kind is stored as an integer. Registers, packages, package items, stock documents
            // and lot movements all carry a LocationId, but none of them declares a foreign key to
            // this table.
            migrationBuilder.CreateTable(
                name: "locations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_locations", x => x.Id);
                });

            // Code is required and is later made unique per organisation. FinalUnitCost and
            // AppliedRate are required decimals, and the three date columns are optional DateOnly
            // values stored as TEXT. lot_movements cascades from this table.
            migrationBuilder.CreateTable(
                name: "lots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    FinalUnitCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    CostCurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    EnteredOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ManufacturedOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExpiresOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_lots", x => x.Id);
                });

            // UserId and MutedUntil are optional, so a mute can belong to no single user and have
            // no end time. AlertKey, EntityType and EntityId are required and together with UserId
            // make up the unique index added later.
            migrationBuilder.CreateTable(
                name: "notification_mutes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MutedUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AlertKey = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notification_mutes", x => x.Id);
                });

            // PurchaseDate is a required DateOnly and LocationId is optional. package_expenses,
            // package_items and package_totals all cascade from this table, so deleting a package
            // removes their rows, and through package_items it also removes the matching
            // lot_origins rows.
            migrationBuilder.CreateTable(
                name: "packages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    PurchaseDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ConfirmedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_packages", x => x.Id);
                });

            // Alias, AccountNumber, NotifyPhone, ProviderNumber and MerchantName are all required,
            // so none of them can be null for any account kind. The (OrganizationId, IsDefault)
            // index added later is not unique.
            migrationBuilder.CreateTable(
                name: "payment_accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Alias = table.Column<string>(type: "TEXT", nullable: false),
                    AccountNumber = table.Column<string>(type: "TEXT", nullable: false),
                    NotifyPhone = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderNumber = table.Column<string>(type: "TEXT", nullable: false),
                    MerchantName = table.Column<string>(type: "TEXT", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_accounts", x => x.Id);
                });

            // Unlike the organisation-scoped tables, permissions carry no OrganizationId, so one
            // row is not bound to any organisation. Key is made unique across the whole table by a
            // later index.
            migrationBuilder.CreateTable(
                name: "permissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_permissions", x => x.Id);
                });

            // package_expenses.ConceptId refers to these rows and gets an index, but no foreign
            // key is declared, so deleting a concept changes no package expense.
            migrationBuilder.CreateTable(
                name: "purchase_expense_concepts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_expense_concepts", x => x.Id);
                });

            // Roles are the principal of two cascading keys, from role_permissions and from
            // user_roles, so deleting a role removes both its permission grants and its user
            // assignments.
            migrationBuilder.CreateTable(
                name: "roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_roles", x => x.Id);
                });

            // Both shift ids and CustomerId are optional, while DeviceId, Sequence and
            // CreatedByUserId are required. The filtered unique index added later covers
            // (OrganizationId, DeviceId, Sequence) only where Sequence is above zero. Deleting a
            // sale cascades to cancellations, sale_items and sale_payments.
            migrationBuilder.CreateTable(
                name: "sales",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RegisteredInShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DeliveredInShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedExchangeRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    Total = table.Column<decimal>(type: "TEXT", nullable: false),
                    AtCost = table.Column<bool>(type: "INTEGER", nullable: false),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    DeliveredAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Fulfilment = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales", x => x.Id);
                });

            // Settings have no DeletedAt column. Scope is an integer and ScopeId is optional. The
            // unique index added later spans OrganizationId, Group, Name, Scope and ScopeId, so
            // the same group and name can exist once per scope value.
            migrationBuilder.CreateTable(
                name: "settings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Scope = table.Column<int>(type: "INTEGER", nullable: false),
                    ScopeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Group = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    Locked = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_settings", x => x.Id);
                });

            // CashRegisterId and UserId are required without foreign keys. Deleting a shift
            // cascades to shift_cash_counts, while expenses refer to a shift through a key that
            // declares no delete action.
            migrationBuilder.CreateTable(
                name: "shifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CashRegisterId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OpenedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_shifts", x => x.Id);
                });

            // Code is required but has no unique index; the only index on this table is the plain
            // OrganizationId one. stock_count_lines rows cascade with their count.
            migrationBuilder.CreateTable(
                name: "stock_counts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_counts", x => x.Id);
                });

            // TotalCost is a required decimal. CancelledAt and CancelledByUserId are independent
            // nullable columns, and production lines cascade with their header.
            migrationBuilder.CreateTable(
                name: "stock_productions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    TotalCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    CancelledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CancelledByUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_productions", x => x.Id);
                });

            // FromLocationId and ToLocationId are both required and neither is a foreign key, so
            // no constraint here compares them. Transfer lines cascade with this header.
            migrationBuilder.CreateTable(
                name: "stock_transfers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    FromLocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ToLocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfers", x => x.Id);
                });

            // package_items.SupplierId is optional and indexed later, but it is not a foreign key
            // to this table, so deleting a supplier leaves those items unchanged.
            migrationBuilder.CreateTable(
                name: "suppliers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_suppliers", x => x.Id);
                });

            // AllowsDecimals defaults to false in the database. BaseUnitId optionally names
            // another unit without a foreign key, and Factor is a required decimal.
            // products.UnitOfMeasureId points here with no delete action.
            migrationBuilder.CreateTable(
                name: "units_of_measure",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Abbreviation = table.Column<string>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    AllowsDecimals = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    BaseUnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Factor = table.Column<decimal>(type: "TEXT", nullable: false),
                    VariableContent = table.Column<bool>(type: "INTEGER", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_units_of_measure", x => x.Id);
                });

            // PinHash and PinLength are separate optional columns. MustChangePassword is a
            // required INTEGER flag, which UserProvisioner always sets to true for a new account.
            // The later unique (OrganizationId, Email) index lets one address appear in two
            // organisations but only once in each, backing the provisioner's EmailTaken check.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    PinHash = table.Column<string>(type: "TEXT", nullable: true),
                    PinLength = table.Column<int>(type: "INTEGER", nullable: true),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailVerifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PreferredLanguage = table.Column<string>(type: "TEXT", nullable: true),
                    JobTitle = table.Column<string>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_users", x => x.Id);
                });

            // Lines have no OrganizationId or DeletedAt and depend on their sheet through a
            // cascading key. SourceId, ProductId, ComponentSheetId and UnitOfMeasureId are
            // optional plain Guids, and most labour and package inputs are nullable decimals.
            // Yield, UnitCostInLineCurrency and TotalCost are required.
            migrationBuilder.CreateTable(
                name: "cost_sheet_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CostSheetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ComponentSheetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    UnitOfMeasureId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: true),
                    Yield = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    UnitCostInLineCurrency = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    PackagePrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    PackageContent = table.Column<decimal>(type: "TEXT", nullable: true),
                    PurchaseUnitLabel = table.Column<string>(type: "TEXT", nullable: true),
                    Workers = table.Column<decimal>(type: "TEXT", nullable: true),
                    TimeNormHours = table.Column<decimal>(type: "TEXT", nullable: true),
                    HourlyWage = table.Column<decimal>(type: "TEXT", nullable: true),
                    ExtraPayPerHour = table.Column<decimal>(type: "TEXT", nullable: true),
                    MonthlySalary = table.Column<decimal>(type: "TEXT", nullable: true),
                    MonthlyHours = table.Column<decimal>(type: "TEXT", nullable: true),
                    AllocationPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    IsAdjusted = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExcludedBaseLineIds = table.Column<string>(type: "TEXT", nullable: true),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_sheet_lines", x => x.Id);
                    // Cascade: deleting a cost sheet deletes all its lines. ComponentSheetId also
                    // holds a sheet id but has no key, so lines of other sheets that name the
                    // deleted sheet are left untouched.
                    table.ForeignKey(
                        name: "FK_cost_sheet_lines_cost_sheets_CostSheetId",
                        column: x => x.CostSheetId,
                        principalTable: "cost_sheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RateDate is a required DateOnly. The unique (CostSheetId, CurrencyId) index added
            // later allows one rate per currency on each sheet, and because it leads with
            // CostSheetId it also serves this table's foreign key; no separate CostSheetId index
            // is created.
            migrationBuilder.CreateTable(
                name: "cost_sheet_rates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CostSheetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    RateDate = table.Column<DateOnly>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cost_sheet_rates", x => x.Id);
                    // Cascade: a deleted sheet takes its rates with it.
                    table.ForeignKey(
                        name: "FK_cost_sheet_rates_cost_sheets_CostSheetId",
                        column: x => x.CostSheetId,
                        principalTable: "cost_sheets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Exchange rates have UpdatedAt but no DeletedAt. The later unique index keeps one
            // Rate per organisation for each (CurrencyId, BaseCurrencyId) pair.
            migrationBuilder.CreateTable(
                name: "exchange_rates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BaseCurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_exchange_rates", x => x.Id);
                    // Both currency columns cascade to currencies, so deleting a currency deletes
                    // every rate row where it appears in either column.
                    table.ForeignKey(
                        name: "FK_exchange_rates_currencies_BaseCurrencyId",
                        column: x => x.BaseCurrencyId,
                        principalTable: "currencies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Each of the two currency columns also gets its own single-column index
                    // later, since the unique three-column index leads with OrganizationId.
                    table.ForeignKey(
                        name: "FK_exchange_rates_currencies_CurrencyId",
                        column: x => x.CurrencyId,
                        principalTable: "currencies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity and ResultingStock are required decimals, Type is an integer, and
            // ReferenceType with ReferenceId form an optional pair. There is only CreatedAt, with
            // no UpdatedAt or DeletedAt. LocationId is indexed later but is not a foreign key.
            migrationBuilder.CreateTable(
                name: "lot_movements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    LotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    ResultingStock = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReferenceType = table.Column<string>(type: "TEXT", nullable: true),
                    ReferenceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_lot_movements", x => x.Id);
                    // Cascade: deleting a lot deletes all its movements. The (LotId, CreatedAt)
                    // index added later leads with LotId, so it serves this key and also returns a
                    // lot's movements in time order.
                    table.ForeignKey(
                        name: "FK_lot_movements_lots_LotId",
                        column: x => x.LotId,
                        principalTable: "lots",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConceptId and CurrencyId are required plain Guids; ConceptId is indexed later but
            // not linked by a foreign key. Amount and AppliedRate are required decimals, and there
            // is no OrganizationId.
            migrationBuilder.CreateTable(
                name: "package_expenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PackageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConceptId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_package_expenses", x => x.Id);
                    // Cascade: deleting a package deletes its expenses.
                    table.ForeignKey(
                        name: "FK_package_expenses_packages_PackageId",
                        column: x => x.PackageId,
                        principalTable: "packages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity, PurchaseCost, UnitsPerFormat and AppliedRate are required, while
            // AssignedExpenseCost and FinalUnitCost are nullable. FormatName is stored as text
            // beside the optional FormatId. SupplierId and LocationId are optional plain Guids.
            migrationBuilder.CreateTable(
                name: "package_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PackageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    PurchaseCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    FormatId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FormatName = table.Column<string>(type: "TEXT", nullable: true),
                    UnitsPerFormat = table.Column<decimal>(type: "TEXT", nullable: false),
                    PurchaseCurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SupplierId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AppliedRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    AssignedExpenseCost = table.Column<decimal>(type: "TEXT", nullable: true),
                    FinalUnitCost = table.Column<decimal>(type: "TEXT", nullable: true),
                    LocationId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ManufacturedOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExpiresOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_package_items", x => x.Id);
                    // Cascade from packages, which continues into lot_origins through their key on
                    // PackageItemId: deleting one package removes its items and then each item's
                    // origin rows.
                    table.ForeignKey(
                        name: "FK_package_items_packages_PackageId",
                        column: x => x.PackageId,
                        principalTable: "packages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique (PackageId, CurrencyId) index added later holds one Total per currency
            // for each package and also serves this table's foreign key.
            migrationBuilder.CreateTable(
                name: "package_totals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PackageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Total = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_package_totals", x => x.Id);
                    // Cascade: a deleted package removes its per-currency totals.
                    table.ForeignKey(
                        name: "FK_package_totals_packages_PackageId",
                        column: x => x.PackageId,
                        principalTable: "packages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A plain link table with no Id, no OrganizationId and no timestamps.
            migrationBuilder.CreateTable(
                name: "role_permissions",
                columns: table => new
                {
                    RoleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PermissionId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each role and permission pair occur only once.
                    // Because it leads with RoleId it serves lookups by role; lookups by
                    // permission use the separate PermissionId index created later.
                    table.PrimaryKey("PK_role_permissions", x => new { x.RoleId, x.PermissionId });
                    // Deleting either a permission or a role removes every link row that names it.
                    table.ForeignKey(
                        name: "FK_role_permissions_permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_role_permissions_roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Reason is required. SaleId has a plain index but no unique one, so the schema allows
            // several cancellation rows for one sale, and all of them go when the sale is deleted.
            migrationBuilder.CreateTable(
                name: "cancellations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cancellations", x => x.Id);
                    table.ForeignKey(
                        name: "FK_cancellations_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UnitsPerItem defaults to 1 in the database, so a row inserted without it stores 1.
            // ProductId and Description are both optional, and PackId is an optional plain Guid
            // with no foreign key.
            migrationBuilder.CreateTable(
                name: "sale_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    PackId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UnitsPerItem = table.Column<decimal>(type: "TEXT", nullable: false, defaultValue: 1m),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Subtotal = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_items", x => x.Id);
                    table.ForeignKey(
                        name: "FK_sale_items_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only SaleId is a foreign key. ShiftId and PaymentAccountId are indexed later without
            // keys, and Method is stored as an integer. Unlike sale_items, payments carry their
            // own OrganizationId.
            migrationBuilder.CreateTable(
                name: "sale_payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SaleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    QrReference = table.Column<string>(type: "TEXT", nullable: true),
                    ConfirmedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_payments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_sale_payments_sales_SaleId",
                        column: x => x.SaleId,
                        principalTable: "sales",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only CategoryId and ShiftId are foreign keys. FixedSeriesId is an optional plain
            // Guid with its own index, and Recurrence has a 200-character limit in the model while
            // its store type stays TEXT.
            migrationBuilder.CreateTable(
                name: "expenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Period = table.Column<int>(type: "INTEGER", nullable: false),
                    IsFixed = table.Column<bool>(type: "INTEGER", nullable: false),
                    FixedUntil = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Recurrence = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    FixedSeriesId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_expenses", x => x.Id);
                    // Cascade: deleting an expense category deletes every expense in it.
                    table.ForeignKey(
                        name: "FK_expenses_expense_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "expense_categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No delete action is given, so unlike the category key this one does not
                    // cascade. ShiftId is nullable, so an expense need not belong to any shift.
                    table.ForeignKey(
                        name: "FK_expenses_shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "shifts",
                        principalColumn: "Id");
                });

            // InitialAmount, TotalSales and TotalOrderPayments are required, while ActualAmount
            // and Difference are nullable. Only a plain ShiftId index is added, so nothing in the
            // schema limits a shift to one count per currency.
            migrationBuilder.CreateTable(
                name: "shift_cash_counts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ShiftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InitialAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    TotalSales = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalOrderPayments = table.Column<decimal>(type: "TEXT", nullable: false),
                    Difference = table.Column<decimal>(type: "TEXT", nullable: true),
                    Denominations = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_shift_cash_counts", x => x.Id);
                    // Cascade: a deleted shift removes its cash counts.
                    table.ForeignKey(
                        name: "FK_shift_cash_counts_shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Difference is stored beside SystemQuantity and CountedQuantity rather than computed
            // by the database. LotId is optional, as it is on write-off lines.
            migrationBuilder.CreateTable(
                name: "stock_count_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StockCountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LotId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SystemQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    CountedQuantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Difference = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_count_lines", x => x.Id);
                    // Cascade: deleting a stock count deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_count_lines_stock_counts_StockCountId",
                        column: x => x.StockCountId,
                        principalTable: "stock_counts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Here LotId is required, unlike on stock count lines and write-off lines.
            // ManufacturedOn and ExpiresOn are optional DateOnly values.
            migrationBuilder.CreateTable(
                name: "stock_production_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StockProductionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    ManufacturedOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExpiresOn = table.Column<DateOnly>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_production_lines", x => x.Id);
                    // Cascade: deleting a production deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_production_lines_stock_productions_StockProductionId",
                        column: x => x.StockProductionId,
                        principalTable: "stock_productions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Transfer lines hold only the product, the lot and a Quantity; they have no location
            // or cost columns. LotId is required and indexed later, but no lot foreign key exists.
            migrationBuilder.CreateTable(
                name: "stock_transfer_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StockTransferId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfer_lines", x => x.Id);
                    // Cascade: deleting a transfer deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_transfer_lines_stock_transfers_StockTransferId",
                        column: x => x.StockTransferId,
                        principalTable: "stock_transfers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TracksStock defaults to true and UnitsPerPack to 1 in the database, so a row
            // inserted without them stores true and 1. Barcode is optional and not unique, and
            // PackOfProductId is indexed but has no foreign key. This table comes after brands,
            // categories and units, which its keys need, and before images, packs and prices,
            // which point here.
            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    BrandId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UnitOfMeasureId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Content = table.Column<decimal>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    MinStock = table.Column<decimal>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    TracksStock = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    IsSupply = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPinned = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: true),
                    PackOfProductId = table.Column<Guid>(type: "TEXT", nullable: true),
                    UnitsPerPack = table.Column<decimal>(type: "TEXT", nullable: false, defaultValue: 1m),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Single Guid key, like the rest; the three optional keys below can hold null
                    // because all three columns are nullable.
                    table.PrimaryKey("PK_products", x => x.Id);
                    // The brand, category and unit keys declare no delete action, so deleting any
                    // of those rows does not cascade into products.
                    table.ForeignKey(
                        name: "FK_products_brands_BrandId",
                        column: x => x.BrandId,
                        principalTable: "brands",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_products_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "categories",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_products_units_of_measure_UnitOfMeasureId",
                        column: x => x.UnitOfMeasureId,
                        principalTable: "units_of_measure",
                        principalColumn: "Id");
                });

            // Created after both roles and users because it has a cascading key to each.
            migrationBuilder.CreateTable(
                name: "user_roles",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RoleId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a user hold each role at most once. It leads with
                    // UserId, so lookups by role use the RoleId index created later.
                    table.PrimaryKey("PK_user_roles", x => new { x.UserId, x.RoleId });
                    // Deleting either a role or a user deletes the matching assignment rows.
                    table.ForeignKey(
                        name: "FK_user_roles_roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_user_roles_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row pairs a LotId with a PackageItemId. Only PackageItemId is a foreign key, so
            // deleting a lot leaves its rows here, while deleting a package item removes them.
            migrationBuilder.CreateTable(
                name: "lot_origins",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PackageItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_lot_origins", x => x.Id);
                    table.ForeignKey(
                        name: "FK_lot_origins_package_items_PackageItemId",
                        column: x => x.PackageItemId,
                        principalTable: "package_items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Bytes and ThumbnailBytes are both required BLOB columns. The unique ProductId index
            // created later allows at most one image row per product.
            migrationBuilder.CreateTable(
                name: "product_images",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Bytes = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ThumbnailBytes = table.Column<byte[]>(type: "BLOB", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_images", x => x.Id);
                    // Cascade: deleting a product removes its image.
                    table.ForeignKey(
                        name: "FK_product_images_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name has a 200-character limit in the model. UnitsPerPack and Price are required
            // decimals, and EnteredCurrencyId with EnteredAmount form an optional pair. Deleting
            // the product cascades to its packs, and each pack's deletion cascades to its image.
            migrationBuilder.CreateTable(
                name: "product_packs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true),
                    UnitsPerPack = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    EnteredCurrencyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EnteredAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPinned = table.Column<bool>(type: "INTEGER", nullable: false),
                    DisplayOrder = table.Column<int>(type: "INTEGER", nullable: true),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_packs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_product_packs_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Price is required and EnteredCurrencyId with EnteredAmount are optional. CurrencyId
            // is not a foreign key to currencies. The unique (ProductId, CurrencyId) index added
            // later keeps one price per currency for each product.
            migrationBuilder.CreateTable(
                name: "product_prices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CurrencyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EnteredCurrencyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EnteredAmount = table.Column<decimal>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_prices", x => x.Id);
                    // Cascade: deleting a product removes all its prices.
                    table.ForeignKey(
                        name: "FK_product_prices_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Like product_images but for packs: two required BLOBs, and at most one row per pack
            // through the unique PackId index. It comes last because it depends on product_packs,
            // which in turn depends on products, so deleting a product removes its packs and then
            // each pack's image.
            migrationBuilder.CreateTable(
                name: "product_pack_images",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrganizationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PackId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Bytes = table.Column<byte[]>(type: "BLOB", nullable: false),
                    ThumbnailBytes = table.Column<byte[]>(type: "BLOB", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_pack_images", x => x.Id);
                    table.ForeignKey(
                        name: "FK_product_pack_images_product_packs_PackId",
                        column: x => x.PackId,
                        principalTable: "product_packs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The three audit indexes all lead with OrganizationId, so filtering one
            // organisation's entries by category, by time or by user can each use an index.
            migrationBuilder.CreateIndex(
                name: "IX_audit_log_entries_OrganizationId_Category",
                table: "audit_log_entries",
                columns: new[] { "OrganizationId", "Category" });

            migrationBuilder.CreateIndex(
                name: "IX_audit_log_entries_OrganizationId_CreatedAt",
                table: "audit_log_entries",
                columns: new[] { "OrganizationId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_audit_log_entries_OrganizationId_UserId",
                table: "audit_log_entries",
                columns: new[] { "OrganizationId", "UserId" });

            // Serves the cascading key from sales and reads of a sale's cancellations; it is not
            // unique.
            migrationBuilder.CreateIndex(
                name: "IX_cancellations_SaleId",
                table: "cancellations",
                column: "SaleId");

            // Indexes ShiftId even though cash_withdrawals declares no foreign key on it.
            migrationBuilder.CreateIndex(
                name: "IX_cash_withdrawals_ShiftId",
                table: "cash_withdrawals",
                column: "ShiftId");

            // Serves reading one organisation's change rows in CreatedAt order.
            migrationBuilder.CreateIndex(
                name: "IX_change_log_OrganizationId_CreatedAt",
                table: "change_log",
                columns: new[] { "OrganizationId", "CreatedAt" });

            // Adds EntityType and EntityId before CreatedAt, so the history of one entity in one
            // organisation can be read in time order from the index.
            migrationBuilder.CreateIndex(
                name: "IX_change_log_OrganizationId_EntityType_EntityId_CreatedAt",
                table: "change_log",
                columns: new[] { "OrganizationId", "EntityType", "EntityId", "CreatedAt" });

            // Unique on a nullable column: any number of rows may have no ServerSequence, but a
            // second row with the same non-null value, for example a second 42, is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_change_log_ServerSequence",
                table: "change_log",
                column: "ServerSequence",
                unique: true);

            // Unique pair: inserting a second row for an organisation and an ExpenseCategoryId it
            // already has fails.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_expense_rows_OrganizationId_ExpenseCategoryId",
                table: "cost_sheet_expense_rows",
                columns: new[] { "OrganizationId", "ExpenseCategoryId" },
                unique: true);

            // ComponentSheetId has no foreign key, so this index is what lets lines that use a
            // given sheet as a component be found without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_lines_ComponentSheetId",
                table: "cost_sheet_lines",
                column: "ComponentSheetId");

            // Serves the cascading key from cost_sheets and reads of one sheet's lines.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_lines_CostSheetId",
                table: "cost_sheet_lines",
                column: "CostSheetId");

            // Enforces one rate per currency on each sheet and serves the foreign key on
            // CostSheetId.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_rates_CostSheetId_CurrencyId",
                table: "cost_sheet_rates",
                columns: new[] { "CostSheetId", "CurrencyId" },
                unique: true);

            // Rejects linking the same tag to the same sheet twice.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_tag_links_CostSheetId_TagId",
                table: "cost_sheet_tag_links",
                columns: new[] { "CostSheetId", "TagId" },
                unique: true);

            // Tag-side lookups need this index because the unique pair above leads with
            // CostSheetId.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_tag_links_TagId",
                table: "cost_sheet_tag_links",
                column: "TagId");

            // Not unique, so it speeds lookups by name without forbidding repeated names.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheet_tags_OrganizationId_Name",
                table: "cost_sheet_tags",
                columns: new[] { "OrganizationId", "Name" });

            // Leads with organisation and product, then IsCurrent. It is not unique, so the
            // database by itself does not limit how many sheets of one product have IsCurrent set.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheets_OrganizationId_ProductId_IsCurrent",
                table: "cost_sheets",
                columns: new[] { "OrganizationId", "ProductId", "IsCurrent" });

            // Serves listing one organisation's sheets by the integer Status.
            migrationBuilder.CreateIndex(
                name: "IX_cost_sheets_OrganizationId_Status",
                table: "cost_sheets",
                columns: new[] { "OrganizationId", "Status" });

            // One code per organisation: two currencies with the same code conflict inside one
            // organisation but not across two.
            migrationBuilder.CreateIndex(
                name: "IX_currencies_OrganizationId_Code",
                table: "currencies",
                columns: new[] { "OrganizationId", "Code" },
                unique: true);

            // A plain single-column index, without OrganizationId, for lookups by name.
            migrationBuilder.CreateIndex(
                name: "IX_customers_Name",
                table: "customers",
                column: "Name");

            // Phone is nullable and this index is not unique, so many customers may share a phone
            // or have none.
            migrationBuilder.CreateIndex(
                name: "IX_customers_Phone",
                table: "customers",
                column: "Phone");

            // Not unique, so it speeds domain lookups within an organisation without blocking
            // repeats.
            migrationBuilder.CreateIndex(
                name: "IX_email_domains_OrganizationId_Domain",
                table: "email_domains",
                columns: new[] { "OrganizationId", "Domain" });

            // Serves the cascading key on BaseCurrencyId, which the unique three-column index
            // cannot serve because it leads with OrganizationId.
            migrationBuilder.CreateIndex(
                name: "IX_exchange_rates_BaseCurrencyId",
                table: "exchange_rates",
                column: "BaseCurrencyId");

            // Serves the cascading key on CurrencyId for the same reason.
            migrationBuilder.CreateIndex(
                name: "IX_exchange_rates_CurrencyId",
                table: "exchange_rates",
                column: "CurrencyId");

            // One rate per organisation for each ordered pair; swapping the two currency ids gives
            // a different pair and is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_exchange_rates_OrganizationId_CurrencyId_BaseCurrencyId",
                table: "exchange_rates",
                columns: new[] { "OrganizationId", "CurrencyId", "BaseCurrencyId" },
                unique: true);

            // Serves the cascading key from expense_categories.
            migrationBuilder.CreateIndex(
                name: "IX_expenses_CategoryId",
                table: "expenses",
                column: "CategoryId");

            // FixedSeriesId is a plain nullable Guid; this index lets all expenses sharing one
            // value be found together.
            migrationBuilder.CreateIndex(
                name: "IX_expenses_FixedSeriesId",
                table: "expenses",
                column: "FixedSeriesId");

            // Serves the key on ShiftId, which declares no delete action.
            migrationBuilder.CreateIndex(
                name: "IX_expenses_ShiftId",
                table: "expenses",
                column: "ShiftId");

            // Not unique, so two positions in one organisation may share a name.
            migrationBuilder.CreateIndex(
                name: "IX_job_positions_OrganizationId_Name",
                table: "job_positions",
                columns: new[] { "OrganizationId", "Name" });

            // Lets one organisation's locations be read without scanning all rows.
            migrationBuilder.CreateIndex(
                name: "IX_locations_OrganizationId",
                table: "locations",
                column: "OrganizationId");

            // LocationId has no foreign key; this index serves reading movements by location.
            migrationBuilder.CreateIndex(
                name: "IX_lot_movements_LocationId",
                table: "lot_movements",
                column: "LocationId");

            // Leads with LotId, so it also serves the cascading key from lots.
            migrationBuilder.CreateIndex(
                name: "IX_lot_movements_LotId_CreatedAt",
                table: "lot_movements",
                columns: new[] { "LotId", "CreatedAt" });

            // Blocks a repeated pair of lot and package item; lookups by LotId alone can use it
            // too.
            migrationBuilder.CreateIndex(
                name: "IX_lot_origins_LotId_PackageItemId",
                table: "lot_origins",
                columns: new[] { "LotId", "PackageItemId" },
                unique: true);

            // Needed for the cascading key on PackageItemId, since the pair above leads with
            // LotId.
            migrationBuilder.CreateIndex(
                name: "IX_lot_origins_PackageItemId",
                table: "lot_origins",
                column: "PackageItemId");

            // Makes a lot Code unique within an organisation, for example the same code in two
            // organisations is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_lots_OrganizationId_Code",
                table: "lots",
                columns: new[] { "OrganizationId", "Code" },
                unique: true);

            // UserId is nullable, and a unique index treats nulls as distinct, so two mutes with
            // the same organisation, alert key and entity and a null UserId can both be stored,
            // while two with the same non-null UserId cannot.
            migrationBuilder.CreateIndex(
                name: "IX_notification_mutes_OrganizationId_AlertKey_EntityType_EntityId_UserId",
                table: "notification_mutes",
                columns: new[] { "OrganizationId", "AlertKey", "EntityType", "EntityId", "UserId" },
                unique: true);

            // Serves reading every mute on one entity regardless of alert key or user.
            migrationBuilder.CreateIndex(
                name: "IX_notification_mutes_OrganizationId_EntityType_EntityId",
                table: "notification_mutes",
                columns: new[] { "OrganizationId", "EntityType", "EntityId" });

            // ConceptId has no foreign key; this index serves lookups of expenses by concept.
            migrationBuilder.CreateIndex(
                name: "IX_package_expenses_ConceptId",
                table: "package_expenses",
                column: "ConceptId");

            // Serves the cascading key from packages.
            migrationBuilder.CreateIndex(
                name: "IX_package_expenses_PackageId",
                table: "package_expenses",
                column: "PackageId");

            // Serves the cascading key from packages and reads of one package's items.
            migrationBuilder.CreateIndex(
                name: "IX_package_items_PackageId",
                table: "package_items",
                column: "PackageId");

            // SupplierId is nullable and has no foreign key; the index serves lookups by supplier.
            migrationBuilder.CreateIndex(
                name: "IX_package_items_SupplierId",
                table: "package_items",
                column: "SupplierId");

            // One total per currency per package, and it also serves the cascading key on
            // PackageId.
            migrationBuilder.CreateIndex(
                name: "IX_package_totals_PackageId_CurrencyId",
                table: "package_totals",
                columns: new[] { "PackageId", "CurrencyId" },
                unique: true);

            // Not unique, so the database allows more than one row with IsDefault set in an
            // organisation.
            migrationBuilder.CreateIndex(
                name: "IX_payment_accounts_OrganizationId_IsDefault",
                table: "payment_accounts",
                columns: new[] { "OrganizationId", "IsDefault" });

            // Unique across the whole table, since permissions carry no OrganizationId.
            migrationBuilder.CreateIndex(
                name: "IX_permissions_Key",
                table: "permissions",
                column: "Key",
                unique: true);

            // Unique, so a product has at most one image row; also serves the cascading key.
            migrationBuilder.CreateIndex(
                name: "IX_product_images_ProductId",
                table: "product_images",
                column: "ProductId",
                unique: true);

            // Unique, so a pack has at most one image row; also serves the cascading key.
            migrationBuilder.CreateIndex(
                name: "IX_product_pack_images_PackId",
                table: "product_pack_images",
                column: "PackId",
                unique: true);

            // Barcode is nullable and this index is not unique, so two packs may share a barcode.
            migrationBuilder.CreateIndex(
                name: "IX_product_packs_OrganizationId_Barcode",
                table: "product_packs",
                columns: new[] { "OrganizationId", "Barcode" });

            // Serves the cascading key from products and reads of one product's packs.
            migrationBuilder.CreateIndex(
                name: "IX_product_packs_ProductId",
                table: "product_packs",
                column: "ProductId");

            // One price per currency for each product; it also serves the cascading key on
            // ProductId.
            migrationBuilder.CreateIndex(
                name: "IX_product_prices_ProductId_CurrencyId",
                table: "product_prices",
                columns: new[] { "ProductId", "CurrencyId" },
                unique: true);

            // Serves the optional brand key, which declares no delete action.
            migrationBuilder.CreateIndex(
                name: "IX_products_BrandId",
                table: "products",
                column: "BrandId");

            // Serves the optional category key, which declares no delete action.
            migrationBuilder.CreateIndex(
                name: "IX_products_CategoryId",
                table: "products",
                column: "CategoryId");

            // PackOfProductId has no foreign key; this index serves finding the products that name
            // a given product.
            migrationBuilder.CreateIndex(
                name: "IX_products_PackOfProductId",
                table: "products",
                column: "PackOfProductId");

            // Serves the optional unit key, which declares no delete action.
            migrationBuilder.CreateIndex(
                name: "IX_products_UnitOfMeasureId",
                table: "products",
                column: "UnitOfMeasureId");

            // Needed for permission-side lookups and the cascading key, since the composite
            // primary key leads with RoleId.
            migrationBuilder.CreateIndex(
                name: "IX_role_permissions_PermissionId",
                table: "role_permissions",
                column: "PermissionId");

            // Serves the cascading key from sales and reads of one sale's items.
            migrationBuilder.CreateIndex(
                name: "IX_sale_items_SaleId",
                table: "sale_items",
                column: "SaleId");

            // PaymentAccountId is nullable with no foreign key; this index serves lookups by
            // account.
            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_PaymentAccountId",
                table: "sale_payments",
                column: "PaymentAccountId");

            // Serves the cascading key from sales.
            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_SaleId",
                table: "sale_payments",
                column: "SaleId");

            // ShiftId is required here but has no foreign key; this index serves reading a shift's
            // payments.
            migrationBuilder.CreateIndex(
                name: "IX_sale_payments_ShiftId",
                table: "sale_payments",
                column: "ShiftId");

            // IdempotencyKey is nullable, so any number of sales may have none, but a non-null key
            // may appear only once in the whole table, across organisations too.
            migrationBuilder.CreateIndex(
                name: "IX_sales_IdempotencyKey",
                table: "sales",
                column: "IdempotencyKey",
                unique: true);

            // Serves reading one organisation's sales for a customer; CustomerId may be null.
            migrationBuilder.CreateIndex(
                name: "IX_sales_OrganizationId_CustomerId",
                table: "sales",
                columns: new[] { "OrganizationId", "CustomerId" });

            // Only rows with Sequence above zero take part, so several sales with Sequence 0 from
            // one device can coexist, while two with Sequence 7 from the same device in one
            // organisation conflict.
            migrationBuilder.CreateIndex(
                name: "IX_sales_OrganizationId_DeviceId_Sequence",
                table: "sales",
                columns: new[] { "OrganizationId", "DeviceId", "Sequence" },
                unique: true,
                filter: "\"Sequence\" > 0");

            // Serves listing one organisation's sales by the integer Fulfilment value.
            migrationBuilder.CreateIndex(
                name: "IX_sales_OrganizationId_Fulfilment",
                table: "sales",
                columns: new[] { "OrganizationId", "Fulfilment" });

            // ScopeId is nullable and nulls count as distinct in a unique index, so two rows that
            // match in every other column but both have a null ScopeId are not rejected.
            migrationBuilder.CreateIndex(
                name: "IX_settings_OrganizationId_Group_Name_Scope_ScopeId",
                table: "settings",
                columns: new[] { "OrganizationId", "Group", "Name", "Scope", "ScopeId" },
                unique: true);

            // Not unique; it serves the cascading key from shifts.
            migrationBuilder.CreateIndex(
                name: "IX_shift_cash_counts_ShiftId",
                table: "shift_cash_counts",
                column: "ShiftId");

            // LotId is nullable here and has no foreign key; the index serves lookups by lot.
            migrationBuilder.CreateIndex(
                name: "IX_stock_count_lines_LotId",
                table: "stock_count_lines",
                column: "LotId");

            // Serves the cascading key from stock_counts.
            migrationBuilder.CreateIndex(
                name: "IX_stock_count_lines_StockCountId",
                table: "stock_count_lines",
                column: "StockCountId");

            // Lets one organisation's counts be read without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_stock_counts_OrganizationId",
                table: "stock_counts",
                column: "OrganizationId");

            // Serves lookups of production lines by their required LotId.
            migrationBuilder.CreateIndex(
                name: "IX_stock_production_lines_LotId",
                table: "stock_production_lines",
                column: "LotId");

            // Serves the cascading key from stock_productions.
            migrationBuilder.CreateIndex(
                name: "IX_stock_production_lines_StockProductionId",
                table: "stock_production_lines",
                column: "StockProductionId");

            // Lets one organisation's productions be read without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_stock_productions_OrganizationId",
                table: "stock_productions",
                column: "OrganizationId");

            // Serves lookups of transfer lines by their required LotId.
            migrationBuilder.CreateIndex(
                name: "IX_stock_transfer_lines_LotId",
                table: "stock_transfer_lines",
                column: "LotId");

            // Serves the cascading key from stock_transfers.
            migrationBuilder.CreateIndex(
                name: "IX_stock_transfer_lines_StockTransferId",
                table: "stock_transfer_lines",
                column: "StockTransferId");

            // Lets one organisation's transfers be read without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_stock_transfers_OrganizationId",
                table: "stock_transfers",
                column: "OrganizationId");

            // Needed for role-side lookups and the cascading key on RoleId, since the composite
            // primary key leads with UserId.
            migrationBuilder.CreateIndex(
                name: "IX_user_roles_RoleId",
                table: "user_roles",
                column: "RoleId");

            // Makes an e-mail unique within an organisation; UserProvisioner checks the trimmed
            // address before saving, and this index rejects a duplicate that reaches the database
            // anyway.
            migrationBuilder.CreateIndex(
                name: "IX_users_OrganizationId_Email",
                table: "users",
                columns: new[] { "OrganizationId", "Email" },
                unique: true);
        }
    }
}
