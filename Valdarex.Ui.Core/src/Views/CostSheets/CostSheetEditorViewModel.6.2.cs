/*
 * Builds the list of what a cost sheet still lacks and what it should review, in one pass over the
 * recipe rows, currency rates, labor rows, expense lines, the last computed rows (_lastRows),
 * signers and compliance problems. Each finding becomes a CostSheetMissingItem at level Missing or
 * Review, created through local helpers that all funnel into Add. Add sends a Review item whose
 * screen is silenced to a separate list, and everything else goes to the main list. The main list
 * then sets the missing and review marks on every line, including excluded ones. After that the
 * Missing, ToComplete, ToReview and Silenced collections are refilled, and property-change
 * notifications go out so counters and badges recompute. Checks that compare computed rows run
 * only when _lastRows is set, and complement sheets skip the rate, labor-presence, expense,
 * volume, margin, price and signer checks.
 */
using System.Globalization;
using System.IO;
using System.Windows.Input;
using Valdarex.Auth.Entities;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services.Recipes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, ICostSheetLineEditorSource, IDisposable
{
    /// <summary>Rebuilds the missing, review and silenced lists from the sheet's current state,
    /// marks the rows they point at and notifies the counters and badges that read them.
    /// </summary>
    private void UpdateMissing()
    {
        // Holds every item that is not silenced, in the order the checks below add them; the row
        // marks and the Missing, ToComplete and ToReview collections are all built from this list,
        // and the local functions at the end capture it.
        var items = new List<CostSheetMissingItem>();
        // Captured once, so Text and all number and date formatting in one pass use the same
        // culture.
        var culture = CultureInfo.CurrentCulture;

        // Review items whose screen IsReviewSilenced accepts land here instead of in items, so
        // they feed only the Silenced collection and never set a row's review mark.
        var silenced = new List<CostSheetMissingItem>();

        // An empty recipe yields a single Missing item focused on the "recipe:add" key rather than
        // one per row.
        if (RecipeRows.Count == 0)
            AddMissing(CostSheetMissingSection.Recipe, _loc.Get("Str_CostSheet_Missing_NoRecipe"), productScreenId: "recipe:add");

        // A component whose published base has a newer version is reviewed, with an action that
        // updates it; a base that is no longer published is missing.
        var behindComponents = 0;
        // A component is compared with a newer version only when it has a ComponentSheetId that is
        // found in _publishedSheets; a row with no id or an unknown id falls through to the
        // BaseGone Missing item below.
        foreach (var row in RecipeRows.Where(r => r.IsComponent))
        {
            if (row.ComponentSheetId is Guid baseId && _publishedSheets.TryGetValue(baseId, out var baseVersion))
            {
                // NewerVersionOf returns null when the base is current, and the continue then
                // skips the BaseGone item as well, so an up-to-date base produces no item at all.
                var next = NewerVersionOf(baseVersion);
                if (next is null) continue;
                behindComponents++;
                // The message shows the newer version's name, number and local date (PublishedAt,
                // or UpdatedAt when unpublished, in the short "d" pattern) against the version the
                // row uses; the action only focuses that row's screen, and since the foreach
                // variable is fresh per iteration each command refers to its own row.
                Add(CostSheetMissingSection.Recipe, CostSheetMissingLevel.Review,
                    Text("Str_CostSheet_Review_BaseHasNewerVersion",
                        next.Name, next.VersionNumber, LocalDay.ToLocal(next.PublishedAt ?? next.UpdatedAt).ToString("d", culture), baseVersion.VersionNumber),
                    productScreenId: row.QuantityFocusKey,
                    screen: Valdarex.Recipes.Enums.CostSheetSections.RecipeBase,
                    provideMore: _loc.Get("Str_CostSheet_UpdateBase"), provideMoreCommand: new RelayCommand(() => row.FocusScreen()));
                continue;
            }

            AddMissing(CostSheetMissingSection.Recipe, Text("Str_CostSheet_Missing_BaseGone", DisplayName(row)), productScreenId: row.QuantityFocusKey);
        }
        // A bulk notice with UpdateAllBasesCommand is added only for two or more outdated
        // components; for example, two outdated bases give two per-row items plus this notice,
        // while one gives just its own item.
        if (behindComponents > 1)
            Add(CostSheetMissingSection.Recipe, CostSheetMissingLevel.Review, _loc.Get("Str_CostSheet_UpdateAllBasesNotice"),
                productScreenId: "recipe:add", provideMore: _loc.Get("Str_CostSheet_UpdateAllBases"), provideMoreCommand: UpdateAllBasesCommand);

        foreach (var row in RecipeRows.Where(r => !r.IsComponent))
        {
            var name = DisplayName(row);
            // The pattern "is not > 0m" is true for null, zero and negatives, so an unset quantity
            // counts as missing; QuantityProblem is looked at only once the quantity is positive,
            // so a row gets at most one quantity item, while the price check is independent and
            // can add a second item.
            if (row.Quantity is not > 0m)
                AddMissing(CostSheetMissingSection.Recipe, Text("Str_CostSheet_Missing_Quantity", name), productScreenId: row.QuantityFocusKey);
            else if (!string.IsNullOrEmpty(row.QuantityProblem))
                AddMissing(CostSheetMissingSection.Recipe, Text("Str_CostSheet_Missing_QuantityUnit", name), productScreenId: row.QuantityFocusKey);
            // Same null-or-non-positive rule as quantity, focused on the price field rather than
            // the quantity field.
            if (row.UnitPrice is not > 0m)
                AddMissing(CostSheetMissingSection.Recipe, Text("Str_CostSheet_Missing_Price", name), productScreenId: row.PriceFocusKey);
        }

        // Every foreign currency used on the sheet needs a positive rate, reviewed while it is
        // missing. Complement stages declare none: the component sheet holds the rate.
        var declaredRates = IsComplement ? new List<Guid>() : ForeignCurrenciesUsedOnScreen();
        // A currency with no rate row is skipped silently; only a rate input that parses to null,
        // zero or a negative number is reviewed, showing the currency code and the system rate
        // text as a hint.
        foreach (var currency in declaredRates)
        {
            var rateRow = SheetRates.FirstOrDefault(r => r.CurrencyId == currency);
            if (rateRow is null) continue;
            var entered = ParseNumber(rateRow.RateInput);
            if (entered is not > 0m)
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_NoRate", rateRow.Code, rateRow.SystemRateText),
                    productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.RateUsed);
        }

        // A sheet without labor is missing it; the vacation percent is only reviewed once there is labor.
        if (!IsComplement)
        {
            // Labor counts as present when there are own labor rows or an active component salary;
            // only once it is present is a non-positive or unparseable vacation percent reviewed,
            // so a sheet never gets both items.
            if (LaborRows.Count == 0 && !HasActiveComponentSalary)
                AddMissing(CostSheetMissingSection.Labor, _loc.Get("Str_CostSheet_Missing_NoLabor"),
                    productScreenId: "labor:add", screen: Valdarex.Recipes.Enums.CostSheetSections.Labor);
            else if (ParseNumber(VacationPercentInput) is not > 0m)
                AddReview(CostSheetMissingSection.Labor, _loc.Get("Str_CostSheet_Review_Vacations"),
                    productScreenId: "vacations", screen: Valdarex.Recipes.Enums.CostSheetSections.Vacations);
        }
        // These per-row checks sit outside the IsComplement guard and run on complement stages
        // too; a row with neither a position nor an hourly wage is missing, and a selected
        // position whose monthly salary is zero or less is reported under the position's name.
        foreach (var row in LaborRows)
        {
            var name = DisplayName(row);
            if (row.SelectedPosition is null && row.HourlyWage is null)
                AddMissing(CostSheetMissingSection.Labor, Text("Str_CostSheet_Missing_Position", name), productScreenId: row.PositionFocusKey);
            else if (row.SelectedPosition is { MonthlySalary: <= 0m } p)
                AddMissing(CostSheetMissingSection.Labor, Text("Str_CostSheet_Missing_Salary", p.Name), productScreenId: row.PositionFocusKey);
            // Checked independently of the position, so one labor row can yield both a position or
            // salary item and a minutes item.
            if (row.TimeNormHours is not > 0m)
                AddMissing(CostSheetMissingSection.Labor, Text("Str_CostSheet_Missing_Minutes", name), productScreenId: row.MinutesFocusKey);
        }

        // An own labor row that repeats labor already carried by an active base component is
        // reviewed as a possible duplicate, with the base's work, position and minutes beside its own.
        var inheritedLabor = LaborRows.Where(own => _activeLaborParts.FirstOrDefault(
            p => SameLabor(own, p.Line)) is not null);
        // inheritedLabor is a deferred query evaluated here; for each own row the first active
        // labor part that SameLabor accepts is found again to build the message, so only the first
        // matching part is reported per row.
        foreach (var own in inheritedLabor)
        {
            var inherited = _activeLaborParts.FirstOrDefault(p => SameLabor(own, p.Line));
            if (inherited is null) continue;
            // The work name is the second segment of the path split on " › "; for example "Bread ›
            // Dough › Mixing" gives "Dough", while a path with no separator has no second segment
            // and is used whole.
            var work = inherited.Path.Split(" › ").Skip(1).FirstOrDefault() ?? inherited.Path;
            // The base's position name is used only when its line comes from a position whose id
            // is in Positions; otherwise the line's own description stands in.
            var inheritedPosition = Positions.FirstOrDefault(p => inherited.Line.Source == CostSheetLineSource.Position && p.Id == inherited.Line.SourceId)?.Name
                                    ?? inherited.Line.Description;
            // Minutes are hours times 60, rounded to two decimals and trimmed by "0.##": 0.25 h
            // shows "15" and 0.3333 h gives 19.998, rounded to "20"; a null norm shows "0".
            Add(CostSheetMissingSection.Labor, CostSheetMissingLevel.Review, Text("Str_CostSheet_Review_BaseLaborDuplicate",
                    work, inheritedPosition,
                    Math.Round((inherited.Line.TimeNormHours ?? 0) * 60m, 2).ToString("0.##", culture),
                    Math.Round((own.TimeNormHours ?? 0) * 60m, 2).ToString("0.##", culture)),
                productScreenId: own.MinutesFocusKey, screen: Valdarex.Recipes.Enums.CostSheetSections.BaseLabor,
                detail: _loc.Get("Str_CostSheet_Review_BaseLaborAdditional"));
        }

        // Everything from here to the compliance check applies only to non-complement sheets:
        // expenses, volume, row suggestions, indirect shares, row choice, names, margin, computed
        // rows, adjusted price and signers.
        if (!IsComplement)
        {
        // A sheet without a material or overhead expense line isn't complete.
        if (!Lines.Any(l => l.Section == CostSheetSection.Expense
                            && Valdarex.Recipes.OfficialRows.OfficialRowOf(l.Type) is OfficialRow.MaterialDirect or OfficialRow.ProductionOverhead or OfficialRow.AdminOverhead or OfficialRow.Distribution))
            AddMissing(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Missing_NoExpenses"), productScreenId: "expenses",
                screen: Valdarex.Recipes.Enums.CostSheetSections.Essentials);
        // A null or non-positive Volume() is missing; when no system sales volume is known but a
        // product is set, the message names the period without sales, otherwise it is the generic
        // volume message. Volume() is evaluated again by each later volume check.
        if (Volume() is not > 0m)
            AddMissing(CostSheetMissingSection.Sheet,
                _systemVolume is null && HasProduct
                    ? Text("Str_CostSheet_Missing_NoSales", PeriodText)
                    : _loc.Get("Str_CostSheet_Missing_Volume"),
                productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.Essentials);
        // Where sales are recorded, a sheet volume that differs from them is reviewed. No sales
        // record: no estimate is invented.
        if (Volume() is { } volumeEstimate && _systemVolume is { } salesVolume
            && Valdarex.Recipes.CostSheetAutoFill.VolumeDiffersFromSales(volumeEstimate, salesVolume))
            AddReview(CostSheetMissingSection.Sheet,
                Text("Str_CostSheet_Review_VolumeDiffers", volumeEstimate.ToString("0.##", culture), salesVolume.ToString("0.##", culture)),
                productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.SheetVolume);
        // A sheet volume that differs from the planned monthly volume is reviewed.
        if (Volume() is { } sheetVolume && _defaults.MonthlyVolume is { } plannedVolume
            && plannedVolume > 0m && sheetVolume > 0m && sheetVolume != plannedVolume)
            AddReview(CostSheetMissingSection.Sheet,
                Text("Str_CostSheet_Review_VolumeNotBusiness", sheetVolume.ToString("0.##", culture), plannedVolume.ToString("0.##", culture)),
                productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.Volume);

        // A direct material row whose description suggests an overhead row is reviewed.
        foreach (var row3 in Lines.Where(l => l.Section == CostSheetSection.Expense && !l.IsExcluded
                     && Valdarex.Recipes.OfficialRows.OfficialRowOf(l.Type) == OfficialRow.MaterialDirect
                     && !string.IsNullOrWhiteSpace(l.Description)))
        {
            // Only a suggestion of admin overhead or distribution triggers a review, and the
            // message carries the suggested row's official number from NumberOf; other
            // suggestions, including direct material itself, add nothing.
            var suggested = Valdarex.Recipes.CostSheetAutoFill.SuggestRow(row3.Description);
            if (suggested is OfficialRow.AdminOverhead or OfficialRow.Distribution)
                AddReview(CostSheetMissingSection.Expenses, Text("Str_CostSheet_Review_Row3LooksGeneral",
                        row3.Description, Valdarex.Recipes.OfficialRows.NumberOf(suggested)),
                    productScreenId: row3.RowChoiceFocusKey, screen: Valdarex.Recipes.Enums.CostSheetSections.DirectMaterials);
        }

        // Indirect rows allocated beyond the whole sales volume are reviewed.
        if (Volume() is { } shareVolume && shareVolume > 0m)
            foreach (var exceeds in Lines.Where(l => l.Section == CostSheetSection.Expense && !l.IsExcluded
                         && Valdarex.Recipes.OfficialRows.KindOf(l.Type) == Valdarex.Recipes.Enums.CostKind.Indirect
                         && Valdarex.Recipes.OfficialRows.OfficialRowOf(l.Type) != OfficialRow.ProductionOverhead
                         && l.AllocationPercent is > 100m))
                AddReview(CostSheetMissingSection.Expenses,
                    Text("Str_CostSheet_Review_ShareOverBusinessVolume", exceeds.Description, exceeds.AllocationPercent!.Value.ToString("0.##", culture), shareVolume.ToString("0.##", culture)),
                    productScreenId: exceeds.RowChoiceFocusKey, screen: Valdarex.Recipes.Enums.CostSheetSections.IndirectShare);

        // Rows flagged NeedsRowChoice are missing, each focused on its own row-choice field.
        foreach (var rowChoice in ExpenseRows.Where(r => r.NeedsRowChoice))
            AddMissing(CostSheetMissingSection.Expenses, Text("Str_CostSheet_Missing_RowChoice", DisplayName(rowChoice)), productScreenId: rowChoice.RowChoiceFocusKey);
        // Unlike the checks above, this one does not filter out excluded lines; each blank-named
        // expense line adds its own item, all sharing the "expenses" focus key.
        foreach (var unnamed in Lines.Where(l => l.Section == CostSheetSection.Expense && string.IsNullOrWhiteSpace(l.Description)))
            AddMissing(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Missing_ExpenseName"), productScreenId: "expenses");

        // An unset or unparseable margin is missing.
        if (!DecimalInput.TryParse(MarginPercentInput, out var margin) || margin <= 0)
            AddMissing(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Missing_Margin"), productScreenId: "margin");

        // Zero utility, overhead and tax rows in the last computed rows are reviewed, each pointing
        // at the screen that fills it.
        var comparisonRows = _lastRows;
        // With no computed rows yet, none of the zero-row, overhead-limit or overhead-percent
        // checks run, and the taxes check below is skipped as well.
        if (comparisonRows is not null)
        {
            // Each of the three utility rows is reviewed separately when its computed amount is
            // exactly zero, each with its own focus key and screen, so the screen-based silencing
            // in Add can hide them one at a time.
            if (comparisonRows.Fuel == 0m)
                AddReview(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Review_Fuel"), productScreenId: "utility:Fuel", screen: Valdarex.Recipes.Enums.CostSheetSections.Fuel);
            if (comparisonRows.Energy == 0m)
                AddReview(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Review_Energy"), productScreenId: "utility:Energy", screen: Valdarex.Recipes.Enums.CostSheetSections.Energy);
            if (comparisonRows.Water == 0m)
                AddReview(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Review_Water"), productScreenId: "utility:Water", screen: Valdarex.Recipes.Enums.CostSheetSections.Water);
            // The three overhead rows share one message template and are told apart only by the
            // row number passed in.
            if (comparisonRows.ProductionOverhead == 0m)
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_OverheadRow", "4"), productScreenId: "overheads", screen: Valdarex.Recipes.Enums.CostSheetSections.OverheadsDetail);
            if (comparisonRows.AdminOverhead == 0m)
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_OverheadRow", "6"), productScreenId: "overheads", screen: Valdarex.Recipes.Enums.CostSheetSections.AdminOverheads);
            if (comparisonRows.Distribution == 0m)
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_OverheadRow", "7"), productScreenId: "overheads", screen: Valdarex.Recipes.Enums.CostSheetSections.DistributionOverheads);
            // The limit is a percentage of DirectSalary taken for the configured activity; the
            // shown excess is the overhead sum minus DirectSalary times limit over 100, so with a
            // sum of 1500, a direct salary of 1000 and a limit of 120 the allowed amount is 1200
            // and the excess shown is 300.
            var limit = _defaults.MaxOverheadPercentOf(_defaults.Activity);
            if (!Valdarex.Recipes.CostSheetChecks.OverheadWithinLimit(comparisonRows, limit))
            {
                var sum = Valdarex.Recipes.CostSheetChecks.OverheadSum(comparisonRows);
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_OverheadAboveLimit",
                        sum.ToString("N2", culture), limit.ToString("0.##", culture), comparisonRows.DirectSalary.ToString("N2", culture),
                        (sum - comparisonRows.DirectSalary * limit / 100m).ToString("N2", culture)),
                    productScreenId: "overheads", screen: Valdarex.Recipes.Enums.CostSheetSections.RulesSummary);
            }
            // Configured overhead percentages (rows 4, 6, 7) against their computed rows.
            CheckOverheadPercent(OfficialRow.ProductionOverhead, comparisonRows.ProductionOverhead, ProductionOverheadPercentInput, Valdarex.Recipes.Enums.CostSheetSections.OverheadPercents);
            CheckOverheadPercent(OfficialRow.AdminOverhead, comparisonRows.AdminOverhead, AdminOverheadPercentInput, Valdarex.Recipes.Enums.CostSheetSections.OverheadPercents);
            CheckOverheadPercent(OfficialRow.Distribution, comparisonRows.Distribution, DistributionOverheadPercentInput, Valdarex.Recipes.Enums.CostSheetSections.OverheadPercents);
        }
        // The property pattern fails on null, so taxes are reviewed only when computed rows exist
        // and their Taxes row is exactly zero.
        if (comparisonRows is { Taxes: 0m })
            AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_Taxes"), productScreenId: "taxes", screen: Valdarex.Recipes.Enums.CostSheetSections.Glossary);
        // Without an adjusted price the sheet has no closing price.
        if (ParseNumber(AdjustedUnitPriceInput) is not > 0m)
            AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_AdjustedPrice"), productScreenId: "adjusted", screen: Valdarex.Recipes.Enums.CostSheetSections.SummaryPrice);
        // Signers: who prepared the sheet and who approved it, each with a job title.
        if (!IsReadOnly)
        {
            // Signers are checked only while the sheet is editable; each signer is reviewed either
            // as absent or, when present, for a blank job title.
            if (SelectedPreparedBy is null)
                AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_NoPreparedBy"), productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.Signers);
            else if (string.IsNullOrWhiteSpace(SelectedPreparedBy.JobTitle))
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_SignerNoTitle", SelectedPreparedBy.Name), productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.Signers);
            // When the approver is the same person as the preparer, a blank title is not reported
            // a second time, so one person never yields two title items.
            if (SelectedApprovedBy is null)
                AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_NoApprovedBy"), productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.Signers);
            else if (string.IsNullOrWhiteSpace(SelectedApprovedBy.JobTitle) && SelectedApprovedBy.Id != SelectedPreparedBy?.Id)
                AddReview(CostSheetMissingSection.Sheet, Text("Str_CostSheet_Review_SignerNoTitle", SelectedApprovedBy.Name), productScreenId: "header", screen: Valdarex.Recipes.Enums.CostSheetSections.Signers);
        }
        }

        // Compliance problems are missing on every sheet.
        foreach (var (text, focus) in ComplianceProblems())
            AddMissing(CostSheetMissingSection.Sheet, text, focus);

        // Per-row marks from the same list: a row with review items and no missing ones still
        // shows its review mark.
        foreach (var row in Lines.Concat(_excluded))
        {
            // Items tied to a line use focus keys beginning "row:" plus the line id in "N" format
            // (32 hex digits, no hyphens) and a colon; the trailing colon keeps one id from
            // matching as the prefix of another key.
            var prefix = $"row:{row.Id:N}:";
            // Marks come only from items, so silenced reviews never mark a row, and a missing mark
            // suppresses the review mark, leaving at most one mark per row.
            row.HasMissingMark = items.Any(i => i.FocusKey.StartsWith(prefix, StringComparison.Ordinal) && i.Level == CostSheetMissingLevel.Missing);
            row.HasReviewMark = !row.HasMissingMark && items.Any(i => i.FocusKey.StartsWith(prefix, StringComparison.Ordinal) && i.Level == CostSheetMissingLevel.Review);
        }

        // Utility "not applicable" is mirrored on the utility rows.
        foreach (var utility in ExpenseRows)
            utility.IsSilenced = Valdarex.Recipes.OfficialRows.OfficialRowOf(utility.Type) switch
            {
                OfficialRow.Fuel => FuelNotApplicable,
                OfficialRow.Energy => EnergyNotApplicable,
                OfficialRow.Water => WaterNotApplicable,
                _ => false,
            };

        // Called after the row marks and utility silencing are set and before the collections are
        // refilled.
        RefreshCopyOffer();

        // The collections are cleared and refilled rather than replaced, so their instances stay
        // the same; Missing keeps every non-silenced item in the order the checks added them.
        Missing.Clear();
        foreach (var item in items) { Missing.Add(item); }
        // The split lists the main screen reads.
        ToComplete.Clear();
        ToReview.Clear();
        // Each item goes to exactly one of the two split lists, chosen by its IsMissing flag.
        foreach (var item in items) { (item.IsMissing ? ToComplete : ToReview).Add(item); }
        Silenced.Clear();
        foreach (var item in silenced) { Silenced.Add(item); }
        // Raised only after every collection is refilled, so the counters and flags read the final
        // state of this pass.
        OnPropertyChanged(nameof(HasSilenced));
        OnPropertyChanged(nameof(HasToComplete));
        OnPropertyChanged(nameof(HasToReview));
        OnPropertyChanged(nameof(HasMissing));
        OnPropertyChanged(nameof(RecipeIssueCount));
        OnPropertyChanged(nameof(LaborIssueCount));
        OnPropertyChanged(nameof(ExpensesIssueCount));
        OnPropertyChanged(nameof(SheetIssueCount));
        OnPropertyChanged(nameof(MissingCount));
        OnPropertyChanged(nameof(ReviewCount));
        NotifyBadges();

        // Formats the localized template with the pass's culture; the number of args must match
        // the template's placeholders.
        string Text(string key, params object[] args) => string.Format(culture, _loc.Get(key), args);

        // Shorthand that fixes the level to Missing and adds no action, command or detail.
        void AddMissing(CostSheetMissingSection section, string text, string productScreenId,
                        Valdarex.Recipes.Enums.CostSheetSections? screen = null)
            => Add(section, CostSheetMissingLevel.Missing, text, productScreenId, screen);

        // Shorthand for Review items; like AddMissing it passes no action or detail.
        void AddReview(CostSheetMissingSection section, string text, string productScreenId,
                       Valdarex.Recipes.Enums.CostSheetSections? screen = null)
            => Add(section, CostSheetMissingLevel.Review, text, productScreenId, screen);

        // The one place items are created; both shorthands, and the checks that need an action, a
        // command or a detail, call it directly.
        void Add(CostSheetMissingSection section, CostSheetMissingLevel level, string text, string productScreenId,
                 Valdarex.Recipes.Enums.CostSheetSections? screen = null, string? provideMore = null,
                 ICommand? provideMoreCommand = null, string? detail = null)
        {
            var item = new CostSheetMissingItem
            {
                Section = section,
                Level = level,
                Text = text,
                FocusKey = productScreenId,
                Screen = screen,
                ProvideMore = provideMore,
                ProvideMoreCommand = provideMoreCommand,
                Detail = detail,
            };
            // Only Review items that name a screen can be silenced; Missing items and reviews
            // without a screen always go to items, whatever IsReviewSilenced would say.
            if (level == CostSheetMissingLevel.Review && screen is { } reviewScreen && IsReviewSilenced(reviewScreen))
                silenced.Add(item);
            else
                items.Add(item);
        }
    }
}
