/*
 * Saves the settings screen's edits for the session's organization when the save command runs.
 * Checks come first: the cost-sheet values (only when HasSettingsManage is set) and the instance
 * name can end the save before anything is stored. Each setting is then written through settingsRepo
 * as a group/name/payload record, most of them as text from a parse-then-serialize pair. Only
 * after every write are the theme, decimal separator and locale applied to the running UI and the
 * success message shown.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Finance;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Backup;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Purchasing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InvEntities = Valdarex.Inventory.Entities;

namespace Valdarex.Ui.Core.Views.Settings;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a SaveCommand from this method, which awaits it when invoked.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Cleared first so an error from an earlier failed attempt does not linger after a save
        // that now passes.
        CostSheetError = string.Empty;
        if (HasSettingsManage)
        {
            // Checked before any write, so a bad cost-sheet value leaves every setting untouched,
            // and the "fichas" tab is selected so the error is visible.
            var costSheetError = ValidateCostSheetValues();
            if (costSheetError is not null)
            {
                CostSheetError = costSheetError;
                CurrentTab = "fichas";
                return;
            }
        }

        // Reset here because a name clash below returns early, and only after the cost-sheet check
        // has passed.
        InstanceNameError = string.Empty;
        if (instances is not null)
        {
            // A blank input or an unchanged name skips the rename entirely, so clearing the box
            // keeps the current name instead of failing.
            var renamed = InstanceName.Trim();
            if (renamed.Length > 0 && renamed != instances.Current.Name)
            {
                // Distinct instances never share a name.
                if (instances.NameIsTaken(renamed, ignoreCurrent: true))
                {
                    InstanceNameError = loc.Get("Str_Install_InstanceNameTaken");
                    return;
                }
                // Reached only when the trimmed name differs from the current one and no other
                // instance uses it.
                instances.RenameCurrent(renamed);
            }
        }

        // The language goes to userLanguage, keyed by organization and user.
        await userLanguage.SetAsync(session.OrganizationId, session.UserId, SelectedLanguage);
        // Blank business or till names are skipped, so the stored value stays instead of being
        // overwritten with empty text.
        if (!string.IsNullOrWhiteSpace(BusinessName))
            await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
                Group = "app", Name = "business_name",
                Payload = BusinessName, UpdatedAt = DateTime.UtcNow });
        if (!string.IsNullOrWhiteSpace(PosName))
            await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
                Group = "app", Name = "pos_name",
                Payload = PosName, UpdatedAt = DateTime.UtcNow });
        // Theme is per-user: scoped to the signed-in user.
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "theme",
            Scope = SettingScope.User, ScopeId = session.UserId, Payload = SelectedTheme, UpdatedAt = DateTime.UtcNow });

        // An unparseable margin is skipped and the old value kept. The parsed value is written
        // with the current culture's "G" format, so 25.5 is stored as "25,5" under a comma-decimal
        // culture.
        if (DecimalInput.TryParse(DefaultMarginInput, out var parsedMargin))
            await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
                Group = "purchasing", Name = "default_margin",
                Payload = parsedMargin.ToString("G", CultureInfo.CurrentCulture), UpdatedAt = DateTime.UtcNow });

        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "cost_margin_formula",
            Payload = SelectedCostMarginFormula, UpdatedAt = DateTime.UtcNow });
        // The pinned limit is stored as the parsed number rather than the raw input text.
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "pos_pinned_limit",
            Payload = PosGridOrder.ParsePinnedLimit(PinnedLimitInput).ToString(CultureInfo.CurrentCulture),
            UpdatedAt = DateTime.UtcNow });
        // The step goes through ParseStep and back through SerializeStep, so the stored text is
        // the parser's form of the selection, not the raw choice.
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "price_rounding_step",
            Payload = PriceRounding.SerializeStep(PriceRounding.ParseStep(SelectedPriceRoundingStep)),
            UpdatedAt = DateTime.UtcNow });
        // Cash counter denominations; the box is refreshed with the stored list.
        var denominations = BillDenominations.ParseTyped(BillDenominationsInput);
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "bill_denominations",
            Payload = BillDenominations.Serialize(denominations), UpdatedAt = DateTime.UtcNow });
        // The typed list from one parse feeds both the stored payload and the box, so the two
        // always match.
        BillDenominationsInput = BillDenominations.ToDisplay(denominations);
        // POS sell-with-zero-stock policy.
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "pos_out_of_stock",
            Payload = PosStockPolicy.Serialize(PosStockPolicy.Parse(SelectedOutOfStockMode)),
            UpdatedAt = DateTime.UtcNow });
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "pos_free_lines",
            Payload = PosLineOptions.Serialize(PosFreeLinesEnabled), UpdatedAt = DateTime.UtcNow });
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "pos_edit_lines",
            Payload = PosLineOptions.Serialize(PosEditLinesEnabled), UpdatedAt = DateTime.UtcNow });
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "use_customers",
            Payload = PosLineOptions.Serialize(PosUseCustomersEnabled), UpdatedAt = DateTime.UtcNow });
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "use_orders",
            Payload = PosLineOptions.Serialize(PosUseOrdersEnabled), UpdatedAt = DateTime.UtcNow });
        // Pushes the customer and order switches to ordersSwitch; when that service is null the
        // stored values are still written.
        ordersSwitch?.Set(PosUseCustomersEnabled, PosUseOrdersEnabled);
        // The purchase destination is written only when HasPurchaseSettings is set; otherwise the
        // stored default is left as it was.
        if (HasPurchaseSettings)
            await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
                Group = "inventory", Name = "purchase_default",
                Payload = Purchases.PurchaseDestination.SerializeDefault(
                    Purchases.PurchaseDestination.ParseDefault(SelectedPurchaseDestination)),
                UpdatedAt = DateTime.UtcNow });

        // Parsed once, so the stored separator and the one applied at the end are the same value.
        var separator = NumberFormatPreference.Parse(SelectedDecimalSeparator);
        await settingsRepo.SaveAsync(new Setting { OrganizationId = session.OrganizationId,
            Group = "app", Name = "decimal_separator",
            Payload = NumberFormatPreference.Serialize(separator), UpdatedAt = DateTime.UtcNow });
        // ParsePercent returns a nullable value, and a null fails each pattern test, so empty or
        // unparseable fields take the fallback: rounding step 10, max profit 30, production
        // overhead 150, services overhead 100. Max profit needs a value above zero, so an input of
        // 0 also becomes 30, while 0 is kept for the step and overhead limits.
        if (HasSettingsManage)
            await new Views.CostSheets.CostSheetDefaults(
                    Views.CostSheets.CostSheetDefaults.ParseActivity(CostSheetActivity),
                    ParsePercent(CostSheetVacationPercentInput),
                    ParsePercent(CostSheetProductionOverheadPercentInput),
                    ParsePercent(CostSheetAdminOverheadPercentInput),
                    ParsePercent(CostSheetDistributionOverheadPercentInput),
                    ParsePercent(CostSheetOverheadSalarySharePercentInput),
                    ParsePercent(CostSheetPayrollTaxPercentInput),
                    ParsePercent(CostSheetSalesTaxPercentInput),
                    SelectedCostSheetPreparedBy?.Id, SelectedCostSheetApprovedBy?.Id)
                {
                    MonthlyVolume = CostSheetMonthlyVolume(),
                    PriceRoundingStep = ParsePercent(CostSheetPriceRoundingStepInput) is >= 0m
                        ? ParsePercent(CostSheetPriceRoundingStepInput)!.Value : 10m,
                    PriceRounding = Views.CostSheets.CostSheetDefaults
                        .ParsePriceRounding(CostSheetPriceRounding),
                    ComponentUpdate = Views.CostSheets.CostSheetDefaults
                        .ParseComponentUpdate(CostSheetComponentUpdate),
                    MaxProfitPercent = ParsePercent(CostSheetMaxProfitPercentInput) is > 0m
                        ? ParsePercent(CostSheetMaxProfitPercentInput)!.Value : 30m,
                    MaxOverheadPercentProduction = ParsePercent(CostSheetMaxOverheadProductionInput) is >= 0m
                        ? ParsePercent(CostSheetMaxOverheadProductionInput)!.Value : 150m,
                    MaxOverheadPercentServices = ParsePercent(CostSheetMaxOverheadServicesInput) is >= 0m
                        ? ParsePercent(CostSheetMaxOverheadServicesInput)!.Value : 100m,
                }
                .SaveAsync(settingsRepo, session.OrganizationId);
        // The theme, separator and locale change the running UI only after every write has
        // completed; deviceConfig may be null, in which case the theme is stored but not kept for this device.
        deviceConfig?.SetTheme(SelectedTheme);
        loc.SetDecimalSeparator(separator);
        loc.SetLanguage(SelectedLanguage);
        OnPropertyChanged(nameof(IsLayoutWarningVisible));
        OnPropertyChanged(nameof(LayoutWarningKey));
        theme.Apply(SelectedTheme);
        // The confirmation is set only when no early return happened.
        StatusMessage = loc.Get("Str_Settings_SavedOk");
    }
}
