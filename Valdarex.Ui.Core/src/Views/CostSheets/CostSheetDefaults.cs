/*
 * Holds an organization's cost-sheet defaults as an immutable record and round-trips them through
 * settings rows stored under one group, one row per value name. LoadAsync reads the group's
 * scope-0 rows into a name-to-payload map and turns each payload into a typed value with the
 * static Parse helpers. Where a row is missing or out of range, it falls back to Empty's values or
 * to built-in limits. SaveAsync writes every value back with the matching Serialize helpers, while
 * SaveMonthlyVolumeAsync and SaveActivityAsync each write a single row. ApplyTo then copies the
 * percentages onto a sheet.
 */
using System.Globalization;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// Cost-sheet defaults every new sheet starts from. Stored as <c>Setting</c> rows under
/// <see cref="Group"/> for an organization.
/// </summary>
public sealed record CostSheetDefaults(
    CostSheetActivity Activity,
    decimal? VacationPercent,
    decimal? ProductionOverheadPercent,
    decimal? AdminOverheadPercent,
    decimal? DistributionOverheadPercent,
    decimal? OverheadSalarySharePercent,
    decimal? PayrollTaxPercent,
    decimal? SalesTaxPercent,
    Guid? PreparedByUserId,
    Guid? ApprovedByUserId)
{
    /// <summary>Settings group for all cost-sheet defaults.</summary>
    public const string Group = "cost_sheet";

    /// <summary>
    /// Each constant is the Name of one row under Group, and LoadAsync looks rows up by exactly
    /// these strings, so a row saved under a different name is not read back.
    /// </summary>
    public const string ActivityName = "activity";
    public const string VacationPercentName = "vacation_percent";
    public const string ProductionOverheadPercentName = "production_overhead_percent";
    public const string AdminOverheadPercentName = "admin_overhead_percent";
    public const string DistributionOverheadPercentName = "distribution_overhead_percent";
    public const string OverheadSalarySharePercentName = "overhead_salary_share_percent";
    public const string PayrollTaxPercentName = "payroll_tax_percent";
    public const string SalesTaxPercentName = "sales_tax_percent";
    public const string PreparedByUserIdName = "prepared_by_user_id";
    public const string ApprovedByUserIdName = "approved_by_user_id";

    /// <summary>Optional planned monthly sales volume used by the cost-sheet overhead analysis.</summary>
    public decimal? MonthlyVolume { get; init; }

    /// <summary>Setting name for the planned monthly sales volume.</summary>
    public const string MonthlyVolumeName = "monthly_volume";

    /// <summary>Default price rounding step.</summary>
    public const decimal DefaultPriceRoundingStep = 10m;

    /// <summary>Step the price rounds to.</summary>
    public decimal PriceRoundingStep { get; init; } = 10m;

    /// <summary>Setting name for <see cref="PriceRoundingStep"/>.</summary>
    public const string PriceRoundingStepName = "price_rounding_step";

    /// <summary>Which way the price rounds to its step.</summary>
    public PriceRounding PriceRounding { get; init; } = PriceRounding.Down;

    /// <summary>Setting name for <see cref="PriceRounding"/>.</summary>
    public const string PriceRoundingName = "price_rounding";

    /// <summary>Setting name for the component update policy.</summary>
    public const string ComponentUpdateName = "component_update";
    /// <summary>Keep the sheet row and notify about the update.</summary>
    public const string ComponentUpdateNotify = "notify";
    /// <summary>Update sheet rows automatically.</summary>
    public const string ComponentUpdateAuto = "auto";
    /// <summary>Profit percent limit; 30 unless a positive value is stored.</summary>
    public decimal MaxProfitPercent { get; init; } = 30m;
    /// <summary>Production overhead limit; 150 unless a non-negative value is stored.</summary>
    public decimal MaxOverheadPercentProduction { get; init; } = 150m;
    /// <summary>Services overhead limit; 100 unless a non-negative value is stored.</summary>
    public decimal MaxOverheadPercentServices { get; init; } = 100m;
    /// <summary>Setting name for <see cref="MaxProfitPercent"/>.</summary>
    public const string MaxProfitPercentName = "max_profit_percent";
    /// <summary>Setting name for <see cref="MaxOverheadPercentProduction"/>.</summary>
    public const string MaxOverheadPercentProductionName = "max_overhead_percent_production";
    /// <summary>Setting name for <see cref="MaxOverheadPercentServices"/>.</summary>
    public const string MaxOverheadPercentServicesName = "max_overhead_percent_services";

    /// <summary>
    /// Services gets the services limit; Production and any other enum value get the production
    /// limit.
    /// </summary>
    public decimal MaxOverheadPercentOf(CostSheetActivity activity) =>
        activity == CostSheetActivity.Services ? MaxOverheadPercentServices : MaxOverheadPercentProduction;

    /// <summary>
    /// Held as a plain string, and the check below is an exact ordinal match against "auto", so
    /// "Auto" set through init reads as not automatic.
    /// </summary>
    public string ComponentUpdate { get; init; } = ComponentUpdateNotify;
    public bool UpdatesComponentsAutomatically => ComponentUpdate == ComponentUpdateAuto;

    /// <summary>
    /// The payload is trimmed and compared case-insensitively, so " Auto " gives "auto"; null,
    /// empty or any other text gives "notify", and the result is always one of the two constants.
    /// </summary>
    public static string ParseComponentUpdate(string? payload) =>
        string.Equals(payload?.Trim(), ComponentUpdateAuto, StringComparison.OrdinalIgnoreCase)
            ? ComponentUpdateAuto
            : ComponentUpdateNotify;

    /// <summary>
    /// A null payload stays null through the ?. chain and falls to the default arm, so missing,
    /// empty or unknown text all mean Down; "NEAREST " gives Nearest.
    /// </summary>
    public static PriceRounding ParsePriceRounding(string? payload) => payload?.Trim().ToLowerInvariant() switch
    {
        "nearest" => PriceRounding.Nearest,
        "up" => PriceRounding.Up,
        _ => PriceRounding.Down,
    };

    /// <summary>
    /// Inverse of ParsePriceRounding; Down and any unnamed enum value are written as "down".
    /// </summary>
    public static string SerializePriceRounding(PriceRounding rounding) => rounding switch
    {
        PriceRounding.Nearest => "nearest",
        PriceRounding.Up => "up",
        _ => "down",
    };

    /// <summary>
    /// Only "services", trimmed and in any case, gives Services; null or any other text gives
    /// Production.
    /// </summary>
    public static Valdarex.Recipes.Enums.CostSheetActivity ParseActivity(string? payload)
        => string.Equals(payload?.Trim(), "services", StringComparison.OrdinalIgnoreCase)
            ? Valdarex.Recipes.Enums.CostSheetActivity.Services
            : Valdarex.Recipes.Enums.CostSheetActivity.Production;

    /// <summary>
    /// Writes exactly the spellings ParseActivity accepts, so a saved activity reads back
    /// unchanged.
    /// </summary>
    public static string SerializeActivity(Valdarex.Recipes.Enums.CostSheetActivity activity)
        => activity == Valdarex.Recipes.Enums.CostSheetActivity.Services ? "services" : "production";

    /// <summary>
    /// Also used for non-percent values such as the monthly volume and the rounding step. Parsing
    /// uses the invariant culture, so the decimal separator is '.'. Null, empty or unparseable text
    /// yields null instead of throwing.
    /// </summary>
    public static decimal? ParsePercent(string? payload) =>
        decimal.TryParse(payload, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// The format keeps at most four decimals and drops trailing zeros: 41.6667m gives "41.6667",
    /// 10m gives "10", and 1.23456m gives "1.2346". Null becomes an empty string, which
    /// ParsePercent reads back as null.
    /// </summary>
    public static string SerializePercent(decimal? value) =>
        value?.ToString("0.####", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Baseline values that LoadAsync uses for percentage rows that are absent. Distribution
    /// overhead and both user ids have no default. The init properties keep their initializers:
    /// step 10, Down, notify, limits 30/150/100 and no monthly volume.
    /// </summary>
    public static CostSheetDefaults Empty { get; } = new(
        CostSheetActivity.Production,
        9.09m,
        41.6667m,
        46.5116m,
        null,
        70m,
        19m,
        10m,
        null,
        null);

    public static async Task<CostSheetDefaults> LoadAsync(
        ISettingsRepository settings, Guid organizationId, CancellationToken ct = default)
    {
        // All rows in the group are fetched, but only scope-0 rows are used. Two scope-0 rows with
        // the same name make ToDictionary throw.
        var rows = await settings.GetByGroupAsync(organizationId, Group, ct);
        var stored = rows
            .Where(s => s.Scope == 0)
            .ToDictionary(s => s.Name, s => s.Payload, StringComparer.Ordinal);

        // A missing row, unparseable text or Guid.Empty all give null, so the empty string that
        // SaveAsync writes for an unset user reads back as unset.
        Guid? UserId(string name)
        {
            if (!Guid.TryParse(stored.GetValueOrDefault(name), out var id) || id == Guid.Empty) return null;
            return id;
        }

        // Percent treats an absent row and an empty payload alike as null. PercentOr uses the
        // fallback only when the row is absent, so a value cleared and saved as "" stays null
        // rather than reverting to Empty's default.
        decimal? Percent(string name) => ParsePercent(stored.GetValueOrDefault(name));
        decimal? PercentOr(string name, decimal? fallback) =>
            stored.ContainsKey(name) ? Percent(name) : fallback;

        // Distribution overhead uses Percent rather than PercentOr, so an absent row gives null,
        // matching Empty.
        var defaults = new CostSheetDefaults(
            ParseActivity(stored.GetValueOrDefault(ActivityName)),
            PercentOr(VacationPercentName, Empty.VacationPercent),
            PercentOr(ProductionOverheadPercentName, Empty.ProductionOverheadPercent),
            PercentOr(AdminOverheadPercentName, Empty.AdminOverheadPercent),
            Percent(DistributionOverheadPercentName),
            PercentOr(OverheadSalarySharePercentName, Empty.OverheadSalarySharePercent),
            PercentOr(PayrollTaxPercentName, Empty.PayrollTaxPercent),
            PercentOr(SalesTaxPercentName, Empty.SalesTaxPercent),
            UserId(PreparedByUserIdName),
            UserId(ApprovedByUserIdName));

        // Each bound is checked here: a volume of 0 or less becomes null; a step of 0 is kept but
        // a negative or missing one becomes 10; a stored profit limit of "0" falls back to 30,
        // while an overhead limit of "0" is kept as 0.
        var monthlyVolume = Percent(MonthlyVolumeName);
        var step = Percent(PriceRoundingStepName);
        return defaults with
        {
            MonthlyVolume = monthlyVolume is > 0m ? monthlyVolume : null,
            PriceRoundingStep = step is >= 0m ? step.Value : DefaultPriceRoundingStep,
            PriceRounding = ParsePriceRounding(stored.GetValueOrDefault(PriceRoundingName)),
            ComponentUpdate = ParseComponentUpdate(stored.GetValueOrDefault(ComponentUpdateName)),
            // Positive profit requirement and non-negative overhead budgets are business bounds.
            MaxProfitPercent = Percent(MaxProfitPercentName) is > 0m ? Percent(MaxProfitPercentName)!.Value : 30m,
            MaxOverheadPercentProduction = Percent(MaxOverheadPercentProductionName) is >= 0m ? Percent(MaxOverheadPercentProductionName)!.Value : 150m,
            MaxOverheadPercentServices = Percent(MaxOverheadPercentServicesName) is >= 0m ? Percent(MaxOverheadPercentServicesName)!.Value : 100m,
        };
    }

    /// <summary>
    /// Writes only the monthly-volume row; null, zero or negative volumes are stored as an empty
    /// string, which LoadAsync reads back as null.
    /// </summary>
    public static async Task SaveMonthlyVolumeAsync(ISettingsRepository settings, Guid organizationId,
        decimal? volume, CancellationToken ct = default)
    {
        await settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = Group,
            Name = MonthlyVolumeName,
            Payload = SerializePercent(volume is > 0m ? volume : null),
            UpdatedAt = DateTime.UtcNow,
        }, ct);
    }

    /// <summary>
    /// Writes every default back as a <see cref="Setting"/> row. An unset value is stored as
    /// an empty string, which <see cref="LoadAsync"/> reads back as null.
    /// </summary>
    public async Task SaveAsync(ISettingsRepository settings, Guid organizationId, CancellationToken ct = default)
    {
        // Rows are saved one at a time in the order below, so if one save throws, the rows before
        // it have already been passed to the repository.
        async Task SetAsync(string name, string payload)
        {
            await settings.SaveAsync(new Setting
            {
                OrganizationId = organizationId,
                Group = Group,
                Name = name,
                Payload = payload,
                UpdatedAt = DateTime.UtcNow,
            }, ct);
        }

        await SetAsync(ActivityName, SerializeActivity(Activity));
        await SetAsync(VacationPercentName, SerializePercent(VacationPercent));
        await SetAsync(ProductionOverheadPercentName, SerializePercent(ProductionOverheadPercent));
        await SetAsync(AdminOverheadPercentName, SerializePercent(AdminOverheadPercent));
        await SetAsync(DistributionOverheadPercentName, SerializePercent(DistributionOverheadPercent));
        await SetAsync(OverheadSalarySharePercentName, SerializePercent(OverheadSalarySharePercent));
        await SetAsync(PayrollTaxPercentName, SerializePercent(PayrollTaxPercent));
        await SetAsync(SalesTaxPercentName, SerializePercent(SalesTaxPercent));
        // An unset user id is written as an empty string, which LoadAsync's UserId reads as null.
        await SetAsync(PreparedByUserIdName, PreparedByUserId?.ToString() ?? string.Empty);
        await SetAsync(ApprovedByUserIdName, ApprovedByUserId?.ToString() ?? string.Empty);
        // Applies the same positive-only rule as SaveMonthlyVolumeAsync, so a zero volume is
        // stored empty.
        await SetAsync(MonthlyVolumeName, SerializePercent(MonthlyVolume is > 0m ? MonthlyVolume : null));
        // The step is never null, so this row always holds a number, including "0".
        await SetAsync(PriceRoundingStepName, SerializePercent(PriceRoundingStep));
        await SetAsync(PriceRoundingName, SerializePriceRounding(PriceRounding));
        // Passing the property through ParseComponentUpdate means only "auto" or "notify" is ever
        // stored, whatever string the property holds.
        await SetAsync(ComponentUpdateName, ParseComponentUpdate(ComponentUpdate));
        await SetAsync(MaxProfitPercentName, SerializePercent(MaxProfitPercent));
        await SetAsync(MaxOverheadPercentProductionName, SerializePercent(MaxOverheadPercentProduction));
        await SetAsync(MaxOverheadPercentServicesName, SerializePercent(MaxOverheadPercentServices));
    }

    /// <summary>Stores only the default activity used by new cost sheets.</summary>
    public static async Task SaveActivityAsync(ISettingsRepository settings, Guid organizationId,
        CostSheetActivity activity, CancellationToken ct = default) =>
        await settings.SaveAsync(new Setting
        {
            OrganizationId = organizationId,
            Group = Group,
            Name = ActivityName,
            Payload = SerializeActivity(activity),
            UpdatedAt = DateTime.UtcNow,
        }, ct);

    /// <summary>
    /// Copies the default percentages onto a sheet — but not <see cref="PreparedByUserId"/> /
    /// <see cref="ApprovedByUserId"/>.
    /// </summary>
    public void ApplyTo(Valdarex.Recipes.Entities.CostSheet sheet)
    {
        // Every percentage is assigned unconditionally, so a null default clears the sheet's
        // value. Activity, monthly volume, rounding and the limits are not copied.
        sheet.VacationPercent = VacationPercent;
        sheet.ProductionOverheadPercent = ProductionOverheadPercent;
        sheet.AdminOverheadPercent = AdminOverheadPercent;
        sheet.DistributionOverheadPercent = DistributionOverheadPercent;
        sheet.OverheadSalarySharePercent = OverheadSalarySharePercent;
        sheet.PayrollTaxPercent = PayrollTaxPercent;
        sheet.SalesTaxPercent = SalesTaxPercent;
    }
}
