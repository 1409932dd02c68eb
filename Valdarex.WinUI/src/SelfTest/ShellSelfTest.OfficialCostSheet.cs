/*
 * Runs self-test checks for the cost-sheet editor and its official printout, each returning null
 * on success or the first failure message. The editor checks create a scoped editor view model,
 * seed it with rows and wait for it to go idle. They then host the real CostSheetEditorView in an
 * off-screen window, poll until it has laid out, and inspect both the view model's Missing list
 * and the rendered text. The print check builds a sheet in memory, calculates it, builds the print
 * document and renders it on three paper sizes, measuring every page. The Add…ChecksAsync methods
 * hand named check factories to a caller-supplied checkAsync delegate in a fixed order.
 */
using Valdarex.Recipes;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services.Printing;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services.Printing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Graphics.Printing;
using CostSheetsTab = Valdarex.Ui.Core.Views.CostSheets.CostSheetTab;
using CostSheetEditor = Valdarex.WinUI.Views.CostSheetEditorView;
using CostSheetEditorVM = Valdarex.Ui.Core.Views.CostSheets.CostSheetEditorViewModel;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Regression checks for the application shell. Each check builds the real
/// control on a window moved far off-screen, measures it, and throws it away.
///
/// Requires a DI container with the repositories registered.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Starts from a new standalone sheet holding a single recipe row. The sheet must report labour
    /// and business expenses as missing and show at least one review-level entry. Both group
    /// headings must render visibly, and both gap focus keys must exist as AutomationIds. Marking
    /// labour not applicable must then remove the labour gap.
    /// </summary>
    private static async Task<string?> EmptyLaborAndExpensesAreFlaggedAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var loc = services.GetRequiredService<ILocalizationService>();

        // The scope supplies the view model's scoped dependencies; being a using declaration, it
        // is disposed only after the finally block below has closed the window and disposed the
        // view model.
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorVM>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        // One recipe line makes the sheet non-empty while it still has no labour and no expense
        // lines.
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        // Lets the work triggered by the added row settle before Missing is read or bound to the
        // view.
        await vm.WhenIdleAsync();
        // Opens the gap list so its group headings are in the visual tree when they are searched
        // for below.
        vm.MissingExpanded = true;

        var view = new CostSheetEditor { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            // Moving the window to −8000, −8000 keeps it out of sight while it still gets a real
            // layout pass.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            // Requires both a XamlRoot and exactly four SettingsTabButton tabs before anything is
            // inspected, giving up after the timeout argument of 2.
            if (!await WaitUntilAsync(() => view.XamlRoot is not null
                && FindDescendants<SettingsTabButton>(view).Count == 4, 2))
            {
                return "the editor never laid out";
            }
            // A fixed extra pause after the tabs appear, so bindings and the gap list can settle
            // before they are read.
            await Task.Delay(300);

            // Gaps are matched by FocusKey, the same strings that must later be found as
            // AutomationIds; the null test skips null entries in Missing.
            if (!vm.Missing.Any(m => m is not null && m.IsMissing && m.FocusKey == "labor:add"))
            {
                return "a sheet without any labour does not say \"Falta\" for it";
            }
            if (!vm.Missing.Any(m => m is not null && m.IsMissing && m.FocusKey == "expenses"))
            {
                return "a sheet without business expenses does not say \"Falta\" for it";
            }
            // Only a review-level entry is required here, not a particular one.
            if (!vm.Missing.Any(m => m.IsReview))
            {
                return "no \"Revisar\" level shows (fuel, electricity, water... are at 0)";
            }

            // Headings are compared against localized strings, so the check holds in whichever
            // language is active.
            var missingTag = loc.Get("Str_CostSheet_GroupToComplete");
            var reviewTag = loc.Get("Str_CostSheet_GroupToReview");
            // A heading counts only when its text matches exactly and EffectivelyVisible also
            // accepts it relative to the view.
            if (!FindDescendants<TextBlock>(view).Any(t => t.Text == missingTag && EffectivelyVisible(t, view)))
            {
                return "the \"Por completar\" group is not visible in the list of gaps";
            }
            if (!FindDescendants<TextBlock>(view).Any(t => t.Text == reviewTag && EffectivelyVisible(t, view)))
            {
                return "the \"Por revisar\" group is not visible in the list of gaps";
            }

            // Every gap must point at something the editor can focus.
            var ids = new List<string>();
            // Gathers every AutomationId in the editor tree, so each gap's focus key can be
            // resolved to a real element.
            CollectAutomationIds(view, ids);
            foreach (var id in new[] { "labor:add", "expenses" })
            {
                if (!ids.Contains(id))
                {
                    return $"nothing in the editor has the AutomationId \"{id}\" that a gap points at";
                }
            }

            // After labour is marked not applicable and the view model settles, no entry may carry
            // the labour key, whether it is missing or under review.
            vm.LaborNotApplicable = true;
            await vm.WhenIdleAsync();
            if (vm.Missing.Any(m => m.FocusKey == "labor:add"))
            {
                return "marking labour \"No aplica\" did not silence its gap";
            }
            return null;
        }
        finally
        {
            // Runs on every return path: the window closes first, then the view model is disposed
            // while its scope is still alive.
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// Each check is passed as a factory, so checkAsync decides when it starts; the two checks run
    /// one after another in this order.
    /// </summary>
    private static async Task AddOfficialCostSheetChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("costsheets.official-print-renders-the-five-sections", () =>
            OfficialPrintRendersTheFiveSectionsAsync(services));
        await checkAsync("costsheets.automatic-editor-mounts-lists-the-gaps-and-fits-800-dip", () =>
            AutomaticEditorMountsAndFitsAsync(services));
    }

    /// <summary>
    /// Builds a complete sheet in memory, with no repository involved, and calculates it using the
    /// markup-on-cost formula. It then renders the resulting print document on Letter, A4 and an
    /// 800 × 800 page. On each paper, every page must fit its sheet and the first page must carry
    /// the official title. Every section title must be printed, the signature block must appear
    /// exactly once, and the calculated total of costs and expenses must appear.
    /// </summary>
    private static async Task<string?> OfficialPrintRendersTheFiveSectionsAsync(IServiceProvider services)
    {
        var loc = services.GetRequiredService<ILocalizationService>();
        // Fresh GUIDs give the sheet its own organisation and currency; cup is the only currency
        // id, used by the sheet and by every line.
        var organizationId = Guid.NewGuid();
        var cup = Guid.NewGuid();
        var sheet = new CostSheet
        {
            Name = "Self-test",
            OrganizationId = organizationId,
            BaseCurrencyId = cup,
            MarginPercent = 30m,
            MonthlyVolume = 900m,
            VacationPercent = 9.09m,
            ProductionOverheadPercent = 41.6667m,
            AdminOverheadPercent = 46.5116m,
            OverheadSalarySharePercent = 70m,
            PayrollTaxPercent = 19m,
            SalesTaxPercent = 10m,
            AdjustedUnitPrice = 230m,
            ReferencePrices = string.Join(' ', Enumerable.Repeat("Precio de referencia del mercado local.", RecursionBound)),
            PreparedByName = "Ana",
            PreparedByPosition = "Administradora",
            ApprovedByName = "Luis",
            ApprovedByPosition = "Propietario",
        };
        // Captured by AddLine and incremented on each call, so SortOrder follows insertion order:
        // materials 0–7, energy 8, water 9, labour 10, rent 11.
        var order = 0;

        // Sets the fields every line shares, lets fill set the amounts for that line type, then
        // appends the line to the sheet.
        void AddLine(CostSheetLineType type, string name, Action<CostSheetLine> fill)
        {
            var line = new CostSheetLine { Type = type, Description = name, CurrencyId = cup, SortOrder = order++ };
            fill(line);
            sheet.Lines.Add(line);
        }

        // Eight identical material lines, each with quantity 1.05 at a unit price of 10.
        for (var i = 1; i <= 8; i++)
        {
            AddLine(CostSheetLineType.Material, $"Insumo {i}", l =>
            {
                l.Quantity = 1.05m;
                l.UnitPrice = 10m;
            });
        }
        // Energy, water and rent are each a monthly total over a yield of 900, the same as the
        // sheet's MonthlyVolume; for example, 600 for electricity over 900.
        AddLine(CostSheetLineType.Energy, "Electricidad", l =>
        {
            l.TotalCost = 600m;
            l.Yield = 900m;
        });
        AddLine(CostSheetLineType.Water, "Agua", l =>
        {
            l.TotalCost = 20m;
            l.Yield = 900m;
        });
        // The single labour line is described by workers, monthly salary, monthly hours and a time
        // norm per unit, rather than by a total.
        AddLine(CostSheetLineType.Labor, "Elaboracion", l =>
        {
            l.Workers = 1m;
            l.MonthlySalary = 3200m;
            l.MonthlyHours = 190.6m;
            l.TimeNormHours = 0.05m;
        });
        AddLine(CostSheetLineType.Rent, "Arrendamiento", l =>
        {
            l.TotalCost = 7200m;
            l.Yield = 900m;
        });

        // result.Rows also supplies the total that the last check on each paper searches for.
        var result = await new CostSheetCalculator(new SelfTestSingleCurrencyConverter(), null)
            .CalculateAsync(sheet, CostMarginFormula.MarkupOnCost);
        // The only currency name mapping pairs cup with "CUP"; the other lookups are empty
        // dictionaries and the optional inputs are null.
        var document = CostSheetPrintDocumentBuilder.Build(new CostSheetPrintInput(
            sheet,
            result,
            null,
            new Dictionary<Guid, decimal>(),
            "Cafe expreso",
            "7501234",
            "u",
            "Don Valdarex",
            "CUP",
            new Dictionary<Guid, string> { [cup] = "CUP" },
            new Dictionary<Guid, string>(),
            null), loc);

        // Titles are resolved through the same localization service used for rendering, so an
        // ordinal substring match is exact; titles[0] is the official sheet's title.
        var titles = new[]
        {
            "Str_CostSheet_OfficialTitle",
            "Str_CostSheet_InputsTitle",
            "Str_CostSheet_SalaryTitle",
            "Str_CostSheet_OtherTitle",
        }.Select(loc.Get).ToList();

        (string Name, PrintPageDescription Page)[] papers =
        [
            ("Letter", new PrintPageDescription
            {
                PageSize = new Size(816, 1056),
                ImageableRect = new Rect(24, 24, 768, 1008),
                DpiX = 96,
                DpiY = 96,
            }),
            ("A4", new PrintPageDescription
            {
                PageSize = new Size(794, 1123),
                ImageableRect = new Rect(24, 24, 746, 1075),
                DpiX = 96,
                DpiY = 96,
            }),
            ("800", new PrintPageDescription
            {
                PageSize = new Size(800, 800),
                ImageableRect = new Rect(24, 24, 752, 752),
                DpiX = 96,
                DpiY = 96,
            }),
        ];

        // Sizes are in 96-DPI units with a 24-unit margin on every side; for example, Letter is
        // 816 × 1056 with an imageable width of 768 = 816 − 2 × 24.
        foreach (var (paper, page) in papers)
        {
            var pages = XamlPageRenderer.Render(document, page);
            // Letter and A4 must produce 1 to 3 pages; the 800 paper is only required to produce
            // at least one.
            if (pages.Count < 1 || (paper != "800" && pages.Count > 3))
            {
                return $"{paper}: the document came out as {pages.Count} page(s) - the annexes are not flowing one after another";
            }

            var texts = new List<string>();
            foreach (var element in pages)
            {
                if (element is not FrameworkElement pageElement)
                {
                    return $"{paper}: a page is not a FrameworkElement";
                }
                // Each page is measured against the full page size; a desired size more than 1
                // unit past it fails, so a Letter page wanting 1057.5 against 1056 is reported as
                // cut.
                pageElement.Measure(page.PageSize);
                if (pageElement.DesiredSize.Height > page.PageSize.Height + 1)
                {
                    return $"{paper}: a page measures {pageElement.DesiredSize.Height:0} tall against a sheet of "
                        + $"{page.PageSize.Height:0} - its last rows would be cut off";
                }
                if (pageElement.DesiredSize.Width > page.PageSize.Width + 1)
                {
                    return $"{paper}: a page measures {pageElement.DesiredSize.Width:0} wide against a sheet of "
                        + $"{page.PageSize.Width:0} - its right edge would be cut off";
                }
                // TextIn turns each page into a string, so the later checks are plain ordinal
                // substring searches.
                texts.Add(TextIn(pageElement));
            }

            // texts[0] exists here because at least one page was required above.
            if (!texts[0].Contains(titles[0], StringComparison.Ordinal))
            {
                return $"{paper}: the first page is not the official sheet - the document starts with something else";
            }
            foreach (var title in titles)
            {
                if (!texts.Any(t => t.Contains(title, StringComparison.Ordinal)))
                {
                    return $"{paper}: the section \"{title}\" never reached a page";
                }
            }

            var signature = loc.Get("Str_CostSheet_OfficialApprovedBy");
            // Exactly one page may contain the signature on every paper; on Letter and A4 that
            // page must also be the first, while on the 800 paper it may land later.
            if (texts.Count(t => t.Contains(signature, StringComparison.Ordinal)) != 1
                || (paper != "800" && !texts[0].Contains(signature, StringComparison.Ordinal)))
            {
                return $"{paper}: the signature block is not once, on the first page with the official sheet";
            }

            // The expected text is the calculated total formatted through
            // OfficialSheetTable.Amount and then searched for on every page.
            var row12 = OfficialSheetTable.Amount(result.Rows.TotalCostAndExpenses);
            if (!texts.Any(t => t.Contains(row12, StringComparison.Ordinal)))
            {
                return $"{paper}: the total of costs and expenses ({row12}) is on no page";
            }
        }
        return null;
    }

    /// <summary>
    /// Seeds a new standalone sheet with one recipe, one labour and one expense row. It gives the
    /// first recipe row a user price of 12 against a system value of 10, then lays the editor out
    /// 800 DIP wide. It visits every tab, requiring the "Ajustado" chip on the Material tab and
    /// rejecting any visible FormTextBox that extends past the editor's width.
    /// </summary>
    private static async Task<string?> AutomaticEditorMountsAndFitsAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        var loc = services.GetRequiredService<ILocalizationService>();

        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorVM>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Labor));
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Expense));
        await vm.WhenIdleAsync();

        // A value the user changed away from the system's suggestion.
        var row = vm.RecipeRows[0];
        row.Source = CostSheetLineSource.Purchase;
        // Only the first system value is set, to 10, so the user's input of 12 differs from the
        // system's suggestion.
        row.SystemValues = new LineSystemValues(10m, null, null, null, null);
        row.UnitPriceInput = "12";
        await vm.WhenIdleAsync();

        var view = new CostSheetEditor { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            if (!await WaitUntilAsync(() => view.XamlRoot is not null, 2))
            {
                return "the automatic editor never got a XamlRoot";
            }

            // Resize takes physical pixels, so the DIP size is multiplied by RasterizationScale;
            // at a scale of 1.5, 800 × 1000 DIP becomes 1200 × 1500 pixels.
            var scale = view.XamlRoot.RasterizationScale;
            window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(800 * scale), (int)(1000 * scale)));
            // A positive ActualWidth is also required, since that width is the limit that every
            // box is compared against.
            if (!await WaitUntilAsync(() => FindDescendants<SettingsTabButton>(view).Count == 4
                && view.ActualWidth > 0, 2))
            {
                return "the automatic editor never laid out";
            }
            await Task.Delay(300);

            // Any gap at all is enough here, because the three seeded rows are still empty.
            if (vm.Missing.Count == 0)
            {
                return "a half-built sheet reports nothing missing";
            }

            var ids = new List<string>();
            var chip = loc.Get("Str_CostSheet_Adjusted");
            // Captured once after layout; every tab is measured against this same width.
            var width = view.ActualWidth;
            foreach (var tab in Enum.GetValues<CostSheetsTab>())
            {
                // Switching the tab and pausing 400 ms lets the new tab's content be realized
                // before its tree is searched.
                vm.CurrentTab = tab;
                await Task.Delay(400);
                CollectAutomationIds(view, ids);

                if (tab == CostSheetsTab.Material)
                {
                    if (!FindDescendants<TextBlock>(view).Any(t => t.Text == chip && EffectivelyVisible(t, view)))
                    {
                        return "a value changed from the system's shows no \"Ajustado\" chip";
                    }
                }

                foreach (var box in FindDescendants<FormTextBox>(view).Where(b => EffectivelyVisible(b, view)))
                {
                    // Transforms the box's top-right corner into view coordinates; a box at x =
                    // 500 that is 320 wide ends at 820, which fails against 800 + 1.
                    var right = box.TransformToVisual(view).TransformPoint(new Point(box.ActualWidth, 0)).X;
                    if (right > width + 1)
                    {
                        return $"{tab}: a box (\"{box.Label}\") ends at {right:0} DIP in a form {width:0} DIP wide: it is cut";
                    }
                }
            }
            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// Registers twelve more checks, run in this order; only the settings-tab check is wrapped so
    /// that it runs with the AdminKeys grants.
    /// </summary>
    private static async Task AddCostSheetRatesAndTablesChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("costsheets.rates-live-in-the-header-data", () =>
            RatesLiveInTheHeaderDataAsync(services));
        await checkAsync("costsheets.not-applicable-from-the-gap-and-chip", () =>
            NotApplicableFromTheGapAndChipAsync(services));
        await checkAsync("costsheets.editor-tables-are-the-system-table", () =>
            SelfTestCostSheetEditorSettlesAsync(services));
        await checkAsync("costsheets.general-data-is-one-card-and-one-drawer", () =>
            GeneralDataIsOneCardAndOneDrawerAsync(services));
        await checkAsync("costsheets.header-buttons-never-clipped", () =>
            HeaderButtonsNeverClippedAsync(services));
        await checkAsync("costsheets.whole-editor-scrolls-as-one-page", () =>
            WholeEditorScrollsAsOnePageAsync(services));
        await checkAsync("costsheets.material-has-no-utilities-and-the-notice-opens-a-new-expense", () =>
            UtilitiesLiveInExpensesAsync(services));
        await checkAsync("costsheets.header-kpis-and-buttons", () =>
            HeaderKpisAndButtonsAsync(services));
        await checkAsync("settings.cost-sheet-tab", () =>
            WithPermissionsAsync(services, AdminKeys, () => SettingsCostSheetTabAsync(services)));
        await checkAsync("costsheets.rename-from-the-header", () =>
            RenameFromTheHeaderAsync(services));
        await checkAsync("costsheets.line-drawer-combos-show-their-selection", () =>
            LineDrawerCombosShowTheirSelectionAsync(services));
        await checkAsync("costsheets.general-data-on-every-tab-and-collapsible", () =>
            GeneralDataOnEveryTabAndCollapsibleAsync(services));
    }
}
