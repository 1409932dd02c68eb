/*
 * Rebuilds the editor's checklist in one pass. UpdateMissing collects findings into a local list,
 * each at Missing or Review level, with a focus key and an optional tab, action or notice.
 * Expense-only sheets take a short path of volume and expense-line checks. Other sheets run
 * recipe, base, labour and currency checks. Complement sheets skip the expense, volume, margin,
 * cost, price and signer checks. The finished list then marks rows, refills Missing, ToComplete
 * and ToReview, and re-raises the counts and badges, so bindings read the new contents.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Ui.Core.Formatting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// The cost-sheet editor — build one cost sheet: what it makes, what it uses, what it costs,
/// and the margin to price it at.
/// </summary>
public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{
    // MISSING CHECKLIST — everything the person must fill or check before saving. It lists rows and
    // the exact step that still lacks a value.
    private void UpdateMissing()
    {
        // All findings go into this local list first, and the observable collections are only
        // touched at the end, so a reader never sees a half-built checklist.
        var items = new List<CostSheetMissingItem>();
        // The culture is captured once, so every number and date in the messages is formatted the
        // same way during this pass.
        var culture = CultureInfo.CurrentCulture;
        // Reviews whose notice is marked as seen go here instead of the checklist.
        var silencedItems = new List<CostSheetMissingItem>();
        // Every entry passes through this helper. AddMissing and AddReview only fix the level, so
        // an action button or notice text needs a direct call to Add.
        void Add(CostSheetMissingSection section, CostSheetMissingLevel level, string text, string focusKey,
            CostSheetSections? tab = null, string? actionText = null, IRelayCommand? action = null,
            string? noticeText = null)
        {
            var item = new CostSheetMissingItem(text, focusKey, level, section, tab)
            {
                ActionText = actionText,
                ActionCommand = action,
                NoticeText = noticeText,
                // Going to an entry opens its section's tab and asks the screen to focus its field.
                GoCommand = new RelayCommand(() =>
                {
                    CurrentTab = TabOf(section);
                    RequestFocus(focusKey);
                }),
            };
            // A review whose notice the person marked as seen goes to the silenced list.
            if (level == CostSheetMissingLevel.Review && tab is { } mark && IsMarked(mark))
                silencedItems.Add(item);
            else
                items.Add(item);
        }
        void AddMissing(CostSheetMissingSection section, string text, string focusKey,
            CostSheetSections? tab = null)
            => Add(section, CostSheetMissingLevel.Missing, text, focusKey, tab);
        void AddReview(CostSheetMissingSection section, string text, string focusKey,
            CostSheetSections? tab = null)
            => Add(section, CostSheetMissingLevel.Review, text, focusKey, tab);
        // Fetches the localized template for the key and fills its placeholders with the current
        // culture. For example, a key whose template has {0} and an argument of "Flour" gives that
        // sentence with "Flour" in it.
        string F(string key, params object[] args) => string.Format(culture, _loc.Get(key), args);

        // Expense-only sheets get just the volume check and the per-line expense checks. Every
        // other check lives in the else branch.
        if (IsExpenses)
        {
            // "is not > 0" is true for null as well as zero or negative, so an empty volume counts
            // as missing.
            if (Volume() is not > 0)
                AddMissing(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Missing_Volume"), "header",
                    null);
            // Excluded lines are skipped, so a line the person has set aside produces no entries
            // here.
            foreach (var row in Lines.Where(l => l.Section == CostSheetSection.Expense && !l.IsExcluded))
            {
                // The display name is computed once and reused in every message for this row.
                var name = DisplayName(row);
                if (string.IsNullOrWhiteSpace(row.Description))
                    AddMissing(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Missing_ExpenseName"),
                        "expenses");
                // A row can get several entries in one pass: a row choice, an amount and a percent
                // problem are reported separately.
                if (row.NeedsRowChoice)
                    AddMissing(CostSheetMissingSection.Expenses, F("Str_CostSheet_Missing_RowChoice", name),
                        row.RowChoiceFocusKey);
                // A zero or negative total is reported, and its focus key points to the row-choice
                // field of the same row.
                if (row.TotalCost <= 0)
                    AddMissing(CostSheetMissingSection.Expenses, F("Str_CostSheet_Missing_ExpenseAmount", name),
                        row.RowChoiceFocusKey);
                // Matches only a non-null percent that is zero or below, or above 100. For
                // example, 120 gives a review entry, 50 gives none, and null is skipped.
                if (row.AllocationPercent is { } sharePercent and (<= 0m or > 100m))
                    AddReview(CostSheetMissingSection.Expenses,
                        F("Str_CostSheet_Review_ExpensePercent", name,
                            sharePercent.ToString("0.##", culture)),
                        row.RowChoiceFocusKey);
            }
        }
        else
        {
            // With no recipe rows at all, the entry focuses the add button, because there is no
            // row to point at.
            if (RecipeRows.Count == 0)
                AddMissing(CostSheetMissingSection.Recipe, _loc.Get("Str_CostSheet_Missing_NoRecipe"), "recipe:add");
            var staleBaseCount = 0;
            // Components are gathered from both the recipe and the expense references, and the
            // entry is filed under whichever section the row came from.
            foreach (var row in RecipeRows.Concat(ExpenseReferenceRows).Where(r => r.IsComponent))
            {
                var section = row.IsExpenseReference
                    ? CostSheetMissingSection.Expenses : CostSheetMissingSection.Recipe;
                // A base counts as gone when the row has no sheet id or the id is not among the
                // published sheets. The continue then skips the newer-version check, which needs
                // the published base.
                if (row.ComponentSheetId is not { } baseId
                    || !_publishedSheets.TryGetValue(baseId, out var publishedBase))
                {
                    AddMissing(section, F("Str_CostSheet_Missing_BaseGone", DisplayName(row)), row.QuantityFocusKey);
                    continue;
                }

                // Each stale base adds its own review entry with an update button. The button's
                // command captures this iteration's row, because the foreach variable is fresh on
                // each pass.
                if (NewerVersionOf(publishedBase) is { } newerBase)
                {
                    // The count decides below whether a single update-all entry is also offered.
                    staleBaseCount++;
                    Add(section, CostSheetMissingLevel.Review,
                        F("Str_CostSheet_Review_BaseHasNewerVersion", newerBase.Name,
                            newerBase.VersionNumber, LocalDay.ToLocal(newerBase.PublishedAt ?? newerBase.UpdatedAt)
                                .ToString("d", culture), publishedBase.VersionNumber),
                        row.QuantityFocusKey, CostSheetSections.BaseOutdated,
                        _loc.Get("Str_CostSheet_UpdateBase"),
                        new RelayCommand(() => UpdateBase(row)));
                }
            }
            // The bulk entry appears only when two or more bases are stale. With exactly one, the
            // per-row button is enough.
            if (staleBaseCount > 1)
                Add(CostSheetMissingSection.Recipe, CostSheetMissingLevel.Review,
                    _loc.Get("Str_CostSheet_UpdateAllBasesNotice"), "recipe:add",
                    null,
                    _loc.Get("Str_CostSheet_UpdateAllBases"), UpdateAllBasesCommand);
            // Component rows were handled above, so only plain ingredients are checked for
            // quantity and price here.
            foreach (var row in RecipeRows.Where(r => !r.IsComponent))
            {
                var name = DisplayName(row);
                // The quantity-problem check is an else branch, so it runs only when the quantity
                // is already positive. An empty quantity gives one entry, not two.
                if (row.Quantity is not > 0)
                    AddMissing(CostSheetMissingSection.Recipe, F("Str_CostSheet_Missing_Quantity", name),
                        row.QuantityFocusKey);
                // Quantity written but not as a number the unit recognises.
                else if (!string.IsNullOrEmpty(row.QuantityProblem))
                    AddMissing(CostSheetMissingSection.Recipe, F("Str_CostSheet_Missing_QuantityUnit", name),
                        row.QuantityFocusKey);
                // A price is checked independently of the quantity, so a row with neither gets two
                // entries.
                if (row.UnitPrice is not > 0)
                    AddMissing(CostSheetMissingSection.Recipe, F("Str_CostSheet_Missing_Price", name),
                        row.PriceFocusKey);
            }

            // Every foreign currency used on the sheet needs a rate written for it.
            foreach (var currency in IsComplement ? new List<Guid>() : ForeignCurrenciesUsedOnScreen())
            {
                // A currency with no rate row is skipped without an entry. Only a rate row whose
                // typed value is not positive is reported.
                var rateRow = SheetRates.FirstOrDefault(r => r.CurrencyId == currency);
                if (rateRow is null) continue;

                // The typed text is parsed rather than a stored number. Unparsable or empty input
                // yields a non-positive or null result, and that is reported the same way as zero.
                var rate = ParseNumber(rateRow.RateInput);
                if (rate is not > 0)
                    AddReview(CostSheetMissingSection.Sheet,
                        F("Str_CostSheet_Review_NoRate", rateRow.Code, rateRow.SystemRateText),
                        "header", CostSheetSections.ForeignRates);
            }

            // Complement sheets skip both the labour-presence check and the vacation check.
            if (!IsComplement)
            {
                // The sheet counts as having labour if it has its own rows or an active salary
                // from a component. Only when it has labour is the vacation percent checked, and
                // it is checked even when all the labour comes from a component.
                if (LaborRows.Count == 0 && !HasActiveComponentSalary)
                    AddMissing(CostSheetMissingSection.Labor, _loc.Get("Str_CostSheet_Missing_NoLabor"), "labor:add",
                        CostSheetSections.Labor);
                else
                {
                    var vacation = ParseNumber(VacationPercentInput);
                    if (vacation is not > 0)
                        AddReview(CostSheetMissingSection.Labor, _loc.Get("Str_CostSheet_Review_Vacations"), "vacations",
                            CostSheetSections.Vacations);
                }
            }
            // These per-row labour checks are not limited by IsComplement.
            foreach (var row in LaborRows)
            {
                var name = DisplayName(row);
                // A row needs either a position or a direct hourly wage. Only when both are absent
                // is it reported.
                if (row.SelectedPosition is null && row.HourlyWage is null)
                    AddMissing(CostSheetMissingSection.Labor, F("Str_CostSheet_Missing_Position", name),
                        row.PositionFocusKey);
                // Matches only when a position is chosen and its monthly salary is zero or below.
                // The entry names the position, not the row.
                if (row.SelectedPosition is { MonthlySalary: <= 0 } position)
                    AddMissing(CostSheetMissingSection.Labor,
                        F("Str_CostSheet_Missing_Salary", position.Name), row.PositionFocusKey);
                // The row's hours are checked, but the message and focus key refer to minutes.
                if (row.TimeNormHours is not > 0)
                    AddMissing(CostSheetMissingSection.Labor, F("Str_CostSheet_Missing_Minutes", name),
                        row.MinutesFocusKey);
            }
            // Each own labour row that passes SilenceableLaborRow is compared with the active
            // inherited labour parts. The first match found produces one review entry.
            foreach (var own in LaborRows.Where(SilenceableLaborRow))
            {
                // No matching inherited part means no duplicate, so the row is skipped.
                var inherited = _activeLaborParts.FirstOrDefault(p => SameLabor(own, p.Line));
                if (inherited is null) continue;

                // Takes the second segment of the path. For example, "A › B › C" gives "B". A path
                // with no separator has no second segment and falls back to the whole path.
                var positionName = inherited.Path.Split(" › ", StringSplitOptions.None).Skip(1)
                        .FirstOrDefault() ?? inherited.Path;
                // The position list supplies the name only when the inherited line came from a
                // position and its source id matches. Otherwise the line's own description is
                // used.
                var position = Positions.FirstOrDefault(p => inherited.Line.Source == CostSheetLineSource.Position
                    && inherited.Line.SourceId is { } source && p.Id == source)?.Name
                    ?? inherited.Line.Description;
                // Both times are shown in minutes, as hours × 60 rounded to two places. For
                // example, 0.25 h shows as 15 and 1.5 h as 90.
                Add(CostSheetMissingSection.Labor, CostSheetMissingLevel.Review,
                    F("Str_CostSheet_Review_BaseLaborDuplicate", positionName, position,
                        Math.Round((inherited.Line.TimeNormHours ?? 0m) * 60m, 2).ToString("0.##", culture),
                        Math.Round((own.TimeNormHours ?? 0m) * 60m, 2).ToString("0.##", culture)),
                    own.MinutesFocusKey, CostSheetSections.BaseLaborReviewed,
                    noticeText: _loc.Get("Str_CostSheet_Review_BaseLaborAdditional"));
            }
            if (!IsComplement)
            {
                // The sheet counts as having expenses if it references any expense sheet or has an
                // expense line filed under one of the four listed official rows. Lines under other
                // rows do not count.
                var hasExpenses = ExpenseReferenceRows.Count > 0
                    || Lines.Any(l => l.Section == CostSheetSection.Expense
                        && Valdarex.Recipes.OfficialRows.OfficialRowOf(l.Type) is OfficialRow.Other
                            or OfficialRow.ProductionOverhead or OfficialRow.AdminOverhead
                            or OfficialRow.Distribution);
                if (!hasExpenses)
                    AddMissing(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Missing_NoExpenses"), "expenses",
                        null);
                // Only included own rows with a description are compared, so blank or excluded
                // rows never count as duplicates.
                foreach (var own in ExpenseRows.Where(r => !r.IsExcluded && !string.IsNullOrWhiteSpace(r.Description)))
                {
                    // All inherited groups are searched together. One match anywhere is enough for
                    // a single review entry on the own row.
                    if (_inheritedExpenseRows.Values.SelectMany(rows => rows)
                        .FirstOrDefault(inherited => BelongsInSheet(own, inherited)) is not null)
                        AddReview(CostSheetMissingSection.Expenses,
                            F("Str_CostSheet_Review_DuplicateExpenseLine", own.Description),
                            own.RowChoiceFocusKey, null);
                }
                // Volume() is called again at each check, so each check reads the current value.
                if (Volume() is not > 0)
                {
                    // The sales-specific message is used only when there is no volume from the
                    // sales register and the sheet has a product. In every other case the generic
                    // volume message is used.
                    AddMissing(CostSheetMissingSection.Sheet, _systemVolume is null && HasProduct
                        ? F("Str_CostSheet_Missing_NoSales", PeriodText)
                        : _loc.Get("Str_CostSheet_Missing_Volume"), "header", null);
                }
                // A volume different from the sales register is worth a second look.
                if (Volume() is { } writtenVolume && _systemVolume is { } soldVolume
                    && CostSheetAutoFill.VolumeDiffersFromSales(writtenVolume, soldVolume))
                {
                    // Both values are shown with up to two decimals, so the person can compare
                    // what they wrote with what was sold.
                    AddReview(CostSheetMissingSection.Sheet,
                        F("Str_CostSheet_Review_VolumeDiffers",
                            writtenVolume.ToString("0.##", culture), soldVolume.ToString("0.##", culture)),
                        "header", CostSheetSections.VolumeDiffers);
                }

                // The business's own volume — an entry that disagrees with it is pointed out.
                if (Volume() is { } sheetVolume && _defaults.MonthlyVolume is { } businessVolume
                    && businessVolume > 0 && sheetVolume > 0 && sheetVolume != businessVolume)
                {
                    // Fires only when both volumes are positive and not equal. For example, a
                    // sheet volume of 500 against a business volume of 400 gives a review entry.
                    // Decimal equality treats 400 and 400.00 as equal.
                    AddReview(CostSheetMissingSection.Sheet,
                        F("Str_CostSheet_Review_VolumeNotBusiness",
                            sheetVolume.ToString("0.##", culture), businessVolume.ToString("0.##", culture)),
                        "header", CostSheetSections.VolumeNotBusiness);
                }

                // An expense filed under the general row whose description suggests an overhead row.
                foreach (var row in Lines.Where(l => l.Section == CostSheetSection.Expense
                    && !l.IsExcluded && Valdarex.Recipes.OfficialRows.OfficialRowOf(l.Type) == OfficialRow.Other
                    && !string.IsNullOrWhiteSpace(l.Description)))
                {
                    // Only a suggestion of administration or distribution overhead triggers an
                    // entry. Any other suggestion, including none, is ignored.
                    var suggested = CostSheetAutoFill.SuggestRow(row.Description);
                    if (suggested is OfficialRow.AdminOverhead or OfficialRow.Distribution)
                        AddReview(CostSheetMissingSection.Expenses,
                            F("Str_CostSheet_Review_Row3LooksGeneral", row.Description,
                                Valdarex.Recipes.OfficialRows.NumberOf(suggested)),
                            row.RowChoiceFocusKey, CostSheetSections.Expenses);
                }

                // A partial share of an expense whose yield is the sheet's own volume.
                if (Volume() is { } shareVolume && shareVolume > 0)
                {
                    // Flags a line with a partial share, strictly between 0 and 100, whose yield
                    // equals the sheet's own volume. For example, a 50 % share with yield 1000 on
                    // a sheet volume of 1000 gives an entry, and a 100 % share gives none.
                    foreach (var row in Lines.Where(l => l.Section == CostSheetSection.Expense
                        && !l.IsExcluded
                        && l.AllocationPercent is > 0m and < 100m && l.Yield == shareVolume))
                    {
                        // AllocationPercent is known to be non-null here because the filter
                        // required it to be above zero.
                        AddReview(CostSheetMissingSection.Expenses,
                            F("Str_CostSheet_Review_ShareOverBusinessVolume", row.Description,
                                row.AllocationPercent!.Value.ToString("0.##", culture),
                                shareVolume.ToString("0.##", culture)),
                            row.RowChoiceFocusKey, CostSheetSections.ShareOverBusinessVolume);
                    }
                }

                // These own rows are checked without regard to exclusion, unlike the line checks
                // above.
                foreach (var row in ExpenseRows.Where(r => r.NeedsRowChoice))
                    AddMissing(CostSheetMissingSection.Expenses, F("Str_CostSheet_Missing_RowChoice", DisplayName(row)),
                        row.RowChoiceFocusKey);
                // New rows start blank, so a person can miss one.
                foreach (var row in Lines.Where(l => l.Section == CostSheetSection.Expense
                    && string.IsNullOrWhiteSpace(l.Description)))
                    AddMissing(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Missing_ExpenseName"), "expenses");

                // A sheet with no margin is priced at cost.
                if (!DecimalInput.TryParse(MarginPercentInput, out var margin) || margin <= 0)
                    AddMissing(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Missing_Margin"), "margin");
                // The cost checks need the last computed rows. Until a cost has been computed,
                // none of them runs.
                if (_lastRows is { } reviewCost)
                {
                    // Each utility and overhead row that came out at exactly zero gets a review
                    // entry focused on its own field.
                    if (reviewCost.Fuel == 0)
                        AddReview(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Review_Fuel"), "utility:Fuel", CostSheetSections.Fuel);
                    if (reviewCost.Energy == 0)
                        AddReview(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Review_Energy"), "utility:Energy", CostSheetSections.Energy);
                    if (reviewCost.Water == 0)
                        AddReview(CostSheetMissingSection.Expenses, _loc.Get("Str_CostSheet_Review_Water"), "utility:Water", CostSheetSections.Water);
                    if (reviewCost.ProductionOverhead == 0)
                        AddReview(CostSheetMissingSection.Sheet, F("Str_CostSheet_Review_OverheadRow", "4"), "overheads", CostSheetSections.ProductionOverhead);
                    if (reviewCost.AdminOverhead == 0)
                        AddReview(CostSheetMissingSection.Sheet, F("Str_CostSheet_Review_OverheadRow", "6"), "overheads", CostSheetSections.AdminOverhead);
                    if (reviewCost.Distribution == 0)
                        AddReview(CostSheetMissingSection.Sheet, F("Str_CostSheet_Review_OverheadRow", "7"), "overheads", CostSheetSections.Distribution);

                    // Overheads above the share of direct salary the activity allows.
                    var limit = _defaults.MaxOverheadPercentOf(_defaults.Activity);
                    // The limit depends on the business's activity. The check itself is done by
                    // CostSheetChecks.
                    if (!CostSheetChecks.OverheadWithinLimit(reviewCost, limit))
                    {
                        // The excess shown is the overhead sum minus the allowed share of direct
                        // salary. For example, a sum of 1,500, a salary of 2,000 and a limit of 50
                        // give 1,500 − 1,000 = 500.
                        var overheadSum = CostSheetChecks.OverheadSum(reviewCost);
                        AddReview(CostSheetMissingSection.Sheet,
                            F("Str_CostSheet_Review_OverheadAboveLimit",
                                overheadSum.ToString("N2", culture),
                                limit.ToString("0.##", culture),
                                reviewCost.DirectSalary.ToString("N2", culture),
                                (overheadSum - reviewCost.DirectSalary * limit / 100m).ToString("N2", culture)),
                            "overheads", CostSheetSections.OverheadOverLimit);
                    }

                    // Taxes are checked only when a computed cost exists, like the other cost
                    // checks in this block.
                    if (reviewCost.Taxes == 0)
                        AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_Taxes"), "taxes",
                            CostSheetSections.Taxes);
                }

                // An empty, unparsable or zero adjusted price gives a review entry.
                if (ParseNumber(AdjustedUnitPriceInput) is not > 0)
                    AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_AdjustedPrice"), "adjusted",
                        CostSheetSections.AdjustedPrice);
                // Signer checks are skipped entirely on a read-only sheet.
                if (!IsReadOnly)
                {
                    // A missing preparer is reported. A chosen preparer without a job title gets a
                    // separate message that names them.
                    if (SelectedPreparedBy is null)
                        AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_NoPreparedBy"), "header",
                            CostSheetSections.Signers);
                    else if (string.IsNullOrWhiteSpace(SelectedPreparedBy.JobTitle))
                        AddReview(CostSheetMissingSection.Sheet,
                            F("Str_CostSheet_Review_SignerNoTitle", SelectedPreparedBy.Name), "header",
                            CostSheetSections.Signers);

                    // If the approver is the same person as the preparer, a missing title is not
                    // reported a second time.
                    var second = SelectedApprovedBy;
                    // A missing approver is reported whether or not a preparer is chosen.
                    if (second is null)
                        AddReview(CostSheetMissingSection.Sheet, _loc.Get("Str_CostSheet_Review_NoApprovedBy"), "header",
                            CostSheetSections.Signers);
                    else if (string.IsNullOrWhiteSpace(second.JobTitle) && second.Id != SelectedPreparedBy?.Id)
                        AddReview(CostSheetMissingSection.Sheet,
                            F("Str_CostSheet_Review_SignerNoTitle", second.Name), "header",
                            CostSheetSections.Signers);
                }
            }
        }

        // Problems found in the compliance fields.
        foreach (var (text, reference) in ComplianceProblems())
            AddMissing(CostSheetMissingSection.Sheet, text, reference);

        // Mark each row that has an entry of its own in the list.
        foreach (var row in Lines.Concat(_excluded))
        {
            // The N format writes the id as 32 hex digits without hyphens. Only entries whose
            // focus key starts with this prefix mark the row, so keys like "header" or "expenses"
            // never do.
            var prefix = $"row:{row.Id:N}:";
            // The mark is recomputed for every line, including excluded ones, so a resolved
            // problem clears its mark on the next pass.
            row.HasMissingMark = items.Any(i => i.FocusKey.StartsWith(prefix, StringComparison.Ordinal)
                && i.Level == CostSheetMissingLevel.Missing);
            // A row shows at most one mark: the review mark appears only when no missing entry
            // exists for the same row.
            row.HasReviewMark = !row.HasMissingMark
                && items.Any(i => i.FocusKey.StartsWith(prefix, StringComparison.Ordinal)
                    && i.Level == CostSheetMissingLevel.Review);
        }

        // A utility row marked as not applicable is shown silenced.
        foreach (var row in ExpenseRows)
            row.IsSilenced = Valdarex.Recipes.OfficialRows.OfficialRowOf(row.Type) switch
            {
                OfficialRow.Fuel => FuelNotApplicable,
                OfficialRow.Energy => EnergyNotApplicable,
                OfficialRow.Water => WaterNotApplicable,
                _ => false,
            };

        // The offer to copy expenses follows the lines just checked.
        RefreshCopyOffer();

        // The collection is cleared and refilled, not replaced, so bindings keep the same
        // instance.
        Missing.Clear();
        foreach (var item in items) Missing.Add(item);
        // Two buckets for the strip links — a missing entry blocks saving, a review entry
        // only advises — so each tab simply lists its own.
        ToComplete.Clear();
        // Each item goes to exactly one of the two lists, according to IsMissing.
        ToReview.Clear();
        foreach (var item in items)
            (item.IsMissing ? ToComplete : ToReview).Add(item);
        // Silenced is rebuilt from silencedItems, in the same way as the other lists.
        Silenced.Clear();
        foreach (var item in silencedItems) Silenced.Add(item);
        // The notifications come after all the lists are refilled, so every computed count reads
        // the new contents. NotifyBadges runs last.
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
    }

    // An own labour row by time norm, the kind an inherited labour part can repeat.
    private static bool SilenceableLaborRow(CostSheetLineRow row) => row.TimeNormHours is not null;

    // The same labour: the same position when the own row has one, else the same description.
    private static bool SameLabor(CostSheetLineRow own, CostSheetLine inherited) =>
        own.SelectedPosition is { } position
            ? inherited.Source == CostSheetLineSource.Position && inherited.SourceId == position.Id
            : string.Equals(own.Description?.Trim(), inherited.Description.Trim(), StringComparison.CurrentCultureIgnoreCase);

    // An own expense row that an inherited one already carries: the same expense category, or
    // the same description.
    private static bool BelongsInSheet(CostSheetLineRow own, CostSheetLineRow inherited) =>
        own is { Source: CostSheetLineSource.Expense, SourceId: { } category }
            ? inherited.Source == CostSheetLineSource.Expense && inherited.SourceId == category
            : string.Equals(own.Description?.Trim(), inherited.Description?.Trim(), StringComparison.CurrentCultureIgnoreCase);
}
