// Helpers and checks of the self-test that its pieces call and no piece held, written from their callers.
using Valdarex.Finance.Abstractions;
using Valdarex.Finance.ValueObjects;
using Valdarex.Recipes.Abstractions;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The converter of a sheet kept in one currency: an amount stays what it is in its own
    /// currency; a second currency has no rate here and cannot be converted.
    /// </summary>
    private sealed class SelfTestSingleCurrencyConverter : ICurrencyConverter
    {
        /// <summary>
        /// Only the identity case works: with equal ids the amount comes back unchanged at rate 1m,
        /// and any pair of different ids throws. For example, 12.50 from currency A to A yields
        /// 12.50 in A at rate 1. The sheet therefore has to stay in a single currency for any
        /// conversion to succeed.
        /// </summary>
        public Task<ConversionResult> ConvertAsync(
            decimal amount, Guid fromCurrencyId, Guid toCurrencyId, Guid organizationId, CancellationToken ct = default)
        {
            // The ids are compared by value. Two distinct currencies fail here even if they would
            // have the same rate, because this converter holds no rate table.
            if (fromCurrencyId != toCurrencyId)
            {
                throw new InvalidOperationException("The self-test sheet is kept in one currency: there is no rate to another.");
            }
            // The input amount fills both the source and the converted slot. This makes the result
            // indistinguishable from a real conversion at rate 1.
            return Task.FromResult(new ConversionResult(amount, fromCurrencyId, amount, toCurrencyId, 1m));
        }

        /// <summary>
        /// The one currency is passed as both source and target. That sends every call down the
        /// no-conversion path of ConvertAsync, so this method never throws and returns the amount
        /// as it is.
        /// </summary>
        public Task<ConversionResult> ToBaseAsync(
            decimal amount, Guid currencyId, Guid organizationId, CancellationToken ct = default) =>
            ConvertAsync(amount, currencyId, currencyId, organizationId, ct);

        /// <summary>
        /// Multiplies and rounds to two places with the decimal Math.Round default, which rounds
        /// midpoints to even. For example, 3.333 at rate 1.5 gives 4.9995 and then 5.00, while
        /// 2.345 at rate 1 gives 2.34, not 2.35.
        /// </summary>
        public decimal Apply(decimal amount, decimal appliedRate) => Math.Round(amount * appliedRate, 2);
    }

    /// <summary>Every text a rendered element shows, one per line, in tree order.</summary>
    private static string TextIn(FrameworkElement element)
    {
        // Texts are collected in order. The element's own text comes first, then its descendants'
        // texts, joined by newlines. An element with no TextBlock anywhere yields an empty string.
        var texts = new List<string>();
        // The passed element is tested on its own. A TextBlock handed in directly therefore
        // contributes its own text ahead of whatever the descendant search returns.
        if (element is TextBlock own)
        {
            texts.Add(own.Text);
        }
        // Only TextBlock texts are read. Text shown by other controls, such as a TextBox value or
        // a button's string content, is not included.
        texts.AddRange(FindDescendants<TextBlock>(element).Select(t => t.Text));
        return string.Join("\n", texts);
    }

    /// <summary>
    /// The buttons of one kind (<c>notice:&lt;kind&gt;</c>) that the editor's list of gaps puts on
    /// its notices.
    /// </summary>
    private static IEnumerable<Button> NoticeButtons(CostSheetEditorView view, string kind) =>
        FindDescendants<Button>(view.MissingPanel)
            .Where(b => AutomationProperties.GetAutomationId(b) == "notice:" + kind);

    /// <summary>
    /// The general data of a sheet sit on one card, «Datos generales», and its edit button opens
    /// one drawer that carries all of them (name, product, capacity and volume).
    /// </summary>
    private static async Task<string?> GeneralDataIsOneCardAndOneDrawerAsync(IServiceProvider services)
    {
        // Like every check here, this one returns null on success and a message on failure. It
        // first makes sure a signed-in session exists before services that depend on it are
        // resolved.
        RestoreSessionIfNeeded(services);
        // The scope is disposed when the method ends. It therefore outlives the finally block that
        // closes the window and disposes the view model.
        using var scope = services.CreateScope();
        // Constructor arguments come from the scoped provider. The view model thus gets scoped
        // services that are not shared with the running app.
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        // A fixed name is set so it can be searched for as exact TextBlock text on the rendered
        // cards.
        vm.Name = "Ficha de prueba";
        // The current fold state is remembered and put back in finally. The card is then forced
        // open so its body, including the name, is rendered and can be found.
        var wasFolded = vm.IsGeneralDataFolded;
        vm.IsGeneralDataExpanded = true;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            // The view is laid out in its window at 1092 by 1000 DIP. If layout never happens the
            // check stops early, and the finally block still closes the window.
            if (!await LaidOutAsync(window, view, 1092, 1000))
                return "the editor never laid out";

            // Every card whose subtree shows a TextBlock with exactly the sheet name counts. If
            // the name also appeared in a second card, the count would be 2 and the check would
            // fail even if GeneralDataCard were one of them.
            var cards = FindDescendants<CollapsibleCard>(view)
                .Where(c => FindDescendants<TextBlock>(c).Any(t => t.Text == vm.Name))
                .ToList();
            if (cards.Count != 1 || !ReferenceEquals(cards[0], view.GeneralDataCard))
                return $"the name of the sheet is on {cards.Count} card(s), not on the one card of the general data";

            // Both parts are needed: the button must run the view model's very OpenParamCommand
            // instance, and it must pass "header" as its parameter. A different parameter would
            // open a different drawer through the same command.
            if (!ReferenceEquals(view.HeaderEditButton.Command, vm.OpenParamCommand)
                || view.HeaderEditButton.CommandParameter as string != "header")
                return "the edit button of the general-data card does not open the general-data drawer";

            // The drawer is built straight from the view model rather than by clicking. This
            // checks its contents independently of the button wiring tested above.
            var drawer = vm.BuildGeneralDataDrawer();
            if (drawer is null)
                return "the editor built no general-data drawer";

            // Keys are gathered from both the fields and the choices of every section. A value
            // edited through a choice list therefore counts as present.
            var keys = drawer.Sections
                .SelectMany(s => s.Fields.Select(f => f.Key).Concat(s.Choices.Select(c => c.Key)))
                .ToList();
            // Each of the four general-data keys must appear somewhere in the drawer. A missing
            // one means that value can only be edited outside it.
            foreach (var key in new[] { "param:name", "param:product", "param:capacity", "param:volume" })
            {
                if (!keys.Contains(key))
                    return $"the general-data drawer has no \"{key}\": part of the general data is edited elsewhere";
            }
            // Catches a key listed twice, even across sections. For example, keys name, product,
            // name give 2 distinct keys against a count of 3.
            if (keys.Distinct().Count() != keys.Count)
                return "the general-data drawer shows a field twice";

            return null;
        }
        finally
        {
            // The window is closed first, then the fold setting is put back, and the view model is
            // disposed last. This order holds whether the check passed, failed or threw.
            window.Close();
            vm.IsGeneralDataFolded = wasFolded;
            vm.Dispose();
        }
    }

    /// <summary>
    /// The header's buttons are never cut: at every width each shown button lies inside the
    /// header's buttons area, and when they do not fit whole they fold into the overflow menu.
    /// </summary>
    private static async Task<string?> HeaderButtonsNeverClippedAsync(IServiceProvider services)
    {
        // The same kind of unsaved standalone sheet is used here, but one view model serves every
        // width checked below.
        RestoreSessionIfNeeded(services);
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        // A deliberately long name crowds the header. At narrow widths the buttons then have to
        // give way instead of finding slack.
        vm.Name = "Ficha de prueba con un nombre largo para la cabecera";
        // One recipe line is added, and the check waits for the view model to go idle. Layout then
        // happens against settled state rather than mid-recalculation.
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        await vm.WhenIdleAsync();

        try
        {
            // The widths go from wide to narrow. Each width gets a fresh view and window bound to
            // the same view model, and each window is closed before the next one. The first
            // failing width ends the check.
            foreach (double width in new[] { 1400d, 800d, 520d })
            {
                var view = new CostSheetEditorView { DataContext = vm };
                var window = new Window { Content = view };
                try
                {
                    if (!await LaidOutAsync(window, view, width, 1000))
                        return $"the editor never laid out at {width} DIP";

                    string at = $"at {width} DIP";
                    // Bounds are taken relative to the editor view. The area and the buttons are
                    // then compared in the same coordinate space, and the area's right edge is
                    // compared against the view's width.
                    var area = BoundsIn(view.HeaderButtonsHost, view);
                    // A half-DIP tolerance absorbs layout rounding. An area ending at 800.4 DIP in
                    // an 800 DIP editor passes, while one ending at 801 DIP fails.
                    if (area.Right > view.ActualWidth + 0.5)
                        return $"the header's buttons area ends at {area.Right:0} DIP in an editor {view.ActualWidth:0} DIP wide {at}";

                    // If the buttons' natural width is more than half a DIP over the space the
                    // host has, they must be folded. For example, needing 600 DIP with 480
                    // available while not folded fails the check.
                    var natural = view.HeaderButtonsNaturalWidth();
                    if (natural > view.HeaderButtonsHost.ActualWidth + 0.5 && !view.HeaderButtonsFolded)
                        return $"the header buttons need {natural:0} DIP, have {view.HeaderButtonsHost.ActualWidth:0} and did not fold into the menu {at}";

                    // Only buttons with a nonzero width that are effectively visible count.
                    // Buttons already folded away or collapsed are left out of the clipping test.
                    var shown = FindDescendants<Button>(view.HeaderButtons)
                        .Where(b => b.ActualWidth > 0 && EffectivelyVisible(b, view))
                        .ToList();
                    if (shown.Count == 0)
                        return $"the header shows no button {at}";

                    // Every shown button must lie within the area's left and right edges, again
                    // with half a DIP of slack. Any overhang means part of the button is cut off.
                    foreach (var button in shown)
                    {
                        var r = BoundsIn(button, view);
                        if (r.Left < area.Left - 0.5 || r.Right > area.Right + 0.5)
                            return $"a header button (\"{button.Content}\") spans {r.Left:0}-{r.Right:0} DIP outside its area {area.Left:0}-{area.Right:0}: it is cut {at}";
                    }
                }
                finally
                {
                    // The window for this width closes even when the check returns from inside the
                    // loop. The shared view model is disposed only once, in the outer finally
                    // block.
                    window.Close();
                }
            }
            return null;
        }
        finally
        {
            vm.Dispose();
        }
    }

    /// <summary>
    /// A long sheet scrolls as one page: the editor's body scrolls, nothing inside it scrolls on
    /// its own, and scrolled to the end the bottom of the table is in view.
    /// </summary>
    private static async Task<string?> WholeEditorScrollsAsOnePageAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        // Thirty rows numbered Insumo 1 to Insumo 30 are added to the recipe section. That is
        // enough content to overflow the 700 DIP window used below.
        for (var i = 1; i <= 30; i++)
        {
            var row = vm.NewLineRow(CostSheetSection.Recipe);
            row.Description = $"Insumo {i}";
            vm.Lines.Add(row);
        }
        await vm.WhenIdleAsync();
        // The Material tab is selected so the recipe lines appear in the table that is measured
        // and scrolled to below.
        vm.CurrentTab = CostSheetTab.Material;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            // The window is only 700 DIP tall, shorter than in the other checks, so the thirty
            // rows cannot all fit.
            if (!await LaidOutAsync(window, view, 1092, 700))
                return "the editor never laid out";
            // Waits up to 2 for at least one RowButton in the recipe list. This ensures the table
            // has actually rendered rows before anything is measured.
            if (!await WaitUntilAsync(() => FindDescendants<RowButton>(view.RecipeList).Count > 0, 2))
                return "the Material table shows none of the 30 lines";

            var body = view.BodyScroller;
            // A scrollable height of zero or less means the body's content fits its viewport. That
            // would happen if the body were squeezed to the window instead of growing with the
            // rows.
            if (body.ScrollableHeight <= 0)
                return "thirty lines do not make the editor scroll: its body is squeezed into the window";

            // An inner ScrollViewer fails the check only when three conditions hold together: it
            // has more than half a DIP to scroll, vertical scrolling is not disabled, and it is
            // visible. Hidden or locked inner scrollers are allowed.
            foreach (var inner in FindDescendants<ScrollViewer>(body))
            {
                if (inner.ScrollableHeight > 0.5 && inner.VerticalScrollMode != ScrollMode.Disabled
                    && EffectivelyVisible(inner, view))
                    return $"a scroll inside the editor ({(inner.Name.Length > 0 ? inner.Name : inner.GetType().Name)}) scrolls {inner.ScrollableHeight:0} DIP of its own: the editor does not scroll as one page";
            }

            // Jumps the body to its maximum vertical offset. The last argument disables the
            // animation, so the wait below only has to cover the view settling.
            body.ChangeView(null, body.ScrollableHeight, null, true);
            // The offset must come within 1 DIP of the scrollable height within the wait.
            if (!await WaitUntilAsync(() => body.VerticalOffset >= body.ScrollableHeight - 1, 2))
                return "the editor's body does not scroll to its end";

            // The table's bounds are measured relative to the scrolled body. Its bottom must then
            // lie within the viewport height plus 1 DIP, otherwise the last rows cannot be reached
            // even at the end of the scroll.
            var table = BoundsIn(view.RecipeList, body);
            if (table.Bottom > body.ViewportHeight + 1)
                return $"scrolled to the end, the Material table still ends {table.Bottom - body.ViewportHeight:0} DIP below the window";

            return null;
        }
        finally
        {
            window.Close();
            vm.Dispose();
        }
    }

    /// <summary>
    /// The general-data card is on every tab of the editor, and it folds: folded it shows the
    /// one-line summary instead of the data, unfolded the data again.
    /// </summary>
    private static async Task<string?> GeneralDataOnEveryTabAndCollapsibleAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var scope = services.CreateScope();
        var vm = ActivatorUtilities.CreateInstance<CostSheetEditorViewModel>(scope.ServiceProvider);
        await vm.InitializeForNewStandaloneAsync();
        vm.Name = "Ficha de prueba";
        vm.Lines.Add(vm.NewLineRow(CostSheetSection.Recipe));
        await vm.WhenIdleAsync();
        var wasFolded = vm.IsGeneralDataFolded;
        // As in the one-card check, the fold state is saved and put back in finally, and the card
        // starts open so its body is visible on every tab.
        vm.IsGeneralDataExpanded = true;

        var view = new CostSheetEditorView { DataContext = vm };
        var window = new Window { Content = view };
        try
        {
            if (!await LaidOutAsync(window, view, 1092, 1000))
                return "the editor never laid out";

            // Every value of the tab enum is visited in declaration order. The first tab where the
            // card or its body is missing ends the check.
            foreach (var tab in Enum.GetValues<CostSheetTab>())
            {
                vm.CurrentTab = tab;
                // A fixed 250 ms pause lets the tab switch re-render before visibility is
                // measured.
                await Task.Delay(250);
                // The card must have a positive height and be effectively visible. A card that is
                // collapsed, or hidden by a parent, fails on that tab.
                if (view.GeneralDataCard.ActualHeight <= 0 || !EffectivelyVisible(view.GeneralDataCard, view))
                    return $"the general-data card is not shown on the {tab} tab";
                if (!EffectivelyVisible(view.GeneralDataBody, view))
                    return $"the general data are hidden on the {tab} tab although the card is open";
            }

            // Folding goes through the view model's command rather than the card. This checks that
            // the command drives the card's IsExpanded state.
            vm.ToggleGeneralDataCommand.Execute(null);
            if (!await WaitUntilAsync(() => !view.GeneralDataCard.IsExpanded, 2))
                return "folding the general data did not fold the card";
            // IsExpanded can change before the body finishes collapsing. The short pause gives the
            // body time to disappear before its visibility is checked.
            await Task.Delay(150);
            if (EffectivelyVisible(view.GeneralDataBody, view))
                return "the folded card still shows the general data";

            // When folded, the card's summary must be visible and must match the view model's
            // summary text exactly.
            var summary = view.GeneralDataCard.SummaryForTest;
            if (!EffectivelyVisible(summary, view) || summary.Text != vm.GeneralDataSummaryText)
                return $"the folded card shows \"{summary.Text}\", not the summary of the general data (\"{vm.GeneralDataSummaryText}\")";

            // Toggling a second time must bring back both the expanded state and a visible body
            // within the wait.
            vm.ToggleGeneralDataCommand.Execute(null);
            if (!await WaitUntilAsync(() => view.GeneralDataCard.IsExpanded && EffectivelyVisible(view.GeneralDataBody, view), 2))
                return "unfolding the card did not bring the general data back";

            return null;
        }
        finally
        {
            window.Close();
            vm.IsGeneralDataFolded = wasFolded;
            vm.Dispose();
        }
    }

    /// <summary>
    /// The «Fichas de costo» tab of the settings page shows only its own section, its price-order
    /// combo offers the formulas and shows the chosen one, and picking another reaches the view
    /// model (put back afterwards, never saved).
    /// </summary>
    private static async Task<string?> SettingsCostSheetTabAsync(IServiceProvider services)
    {
        // Mounts the real settings page. An error from mounting is returned as is, and the finally
        // block closes the page only if a window was created.
        var (window, page, navigation, error) = await MountRealSettingsPageAsync(services);
        try
        {
            if (error is not null)
                return error;

            // ClickTab returns null when the click succeeded, otherwise a message that becomes the
            // check's result.
            var clicked = ClickTab(page!, "CostSheetsTab");
            if (clicked is not null)
                return clicked;

            // The visible sections must be exactly the single cost-sheets section. Any extra
            // visible section, or none at all, fails with the actual list.
            if (!await WaitUntilAsync(
                () => VisibleSettingsSections(page!).SequenceEqual(["CostSheetsSection"]), seconds: 2))
                return "after clicking CostSheetsTab the visible sections are ["
                    + string.Join(", ", VisibleSettingsSections(page!)) + "]";

            var vm = page!.ViewModel!;
            if (FindNamedElement(page, "CostMarginFormulaCombo") is not FormComboBox formula)
                return "the Fichas de costo tab has no FormComboBox named CostMarginFormulaCombo";
            // A missing items source counts as offering zero formulas. It must then match the
            // settings' option count, for example 3 offered against 3 held.
            var offered = formula.ItemsSource?.Cast<object>().Count() ?? 0;
            if (offered != vm.CostMarginFormulaOptions.Count)
                return $"the price-order combo offers {offered} formula(s), the settings have {vm.CostMarginFormulaOptions.Count}";
            if (formula.SelectedValue as string != vm.SelectedCostMarginFormula)
                return $"the price-order combo shows \"{formula.SelectedValue}\", the settings hold \"{vm.SelectedCostMarginFormula}\"";

            // The current formula is kept and the first option with a different value is picked.
            // Setting the combo's SelectedValue must then show up in the view model within the
            // wait.
            var original = vm.SelectedCostMarginFormula;
            var other = vm.CostMarginFormulaOptions.First(o => o.Value != original).Value;
            formula.SelectedValue = other;
            var reached = await WaitUntilAsync(() => vm.SelectedCostMarginFormula == other, 2);
            // The original formula is put back right away, whether or not the change arrived, and
            // before the result is judged. The settings are left as they were found, and nothing
            // is saved here.
            vm.SelectedCostMarginFormula = original;
            if (!reached)
                return "picking another formula in the combo did not reach the settings";

            if (FindNamedElement(page, "CostSheetActivityCombo") is not FormComboBox activity)
                return "the Fichas de costo tab has no FormComboBox named CostSheetActivityCombo";
            if (activity.SelectedValue as string != vm.CostSheetActivity)
                return $"the activity combo shows \"{activity.SelectedValue}\", the settings hold \"{vm.CostSheetActivity}\"";

            return null;
        }
        finally
        {
            if (window is not null)
                CloseSettingsPage(window, navigation);
        }
    }

    /// <summary>
    /// «Nueva ficha» asks the basics first: the guide opens on them with no editor, a blank name
    /// is refused there, and only accepted basics open the editor, carrying the name given.
    /// The draft it makes is removed.
    /// </summary>
    private static async Task<string?> NewSheetAsksTheBasicsFirstAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var sheetRepo = sp.GetRequiredService<ICostSheetRepository>();
        // The list view model is created in its own scope. AlwaysConfirm() supplies the extra
        // constructor argument that dependency injection does not.
        var vm = ActivatorUtilities.CreateInstance<CostSheetsViewModel>(sp, AlwaysConfirm());
        // The draft id stays null until the editor exists. Cleanup in finally then only touches a
        // sheet this check actually created.
        Guid? draftId = null;
        try
        {
            if (!vm.NewSheetCommand.CanExecute(null))
                return "\"Nueva ficha\" cannot run for the signed-in user";

            await vm.NewSheetCommand.ExecuteAsync(null);
            var wizard = vm.Wizard;
            if (wizard?.Basics is null || !wizard.IsBasics)
                return "\"Nueva ficha\" did not open on the basics";
            if (wizard.Editor is not null || vm.Editor is not null)
                return "\"Nueva ficha\" opened the editor before asking the basics";

            // A name of only spaces tests that blank means whitespace too, not just empty.
            wizard.Basics.Name = "   ";
            await wizard.NextCommand.ExecuteAsync(null);
            // The pause gives a refused Next time to settle. Only then is it checked that the
            // wizard stayed on the basics without an editor and set an error message.
            await Task.Delay(300);
            if (!wizard.IsBasics || wizard.Editor is not null)
                return "basics without a name went on to the editor";
            if (string.IsNullOrEmpty(wizard.Basics.ErrorMessage))
                return "basics without a name were refused without a word";

            // A fresh Guid in the N format (32 hex digits) makes the name unique. The editor's
            // name can then be compared without matching an older sheet.
            var name = $"E52 basics self-test {Guid.NewGuid():N}";
            wizard.Basics.Name = name;
            await wizard.NextCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => wizard.Editor is not null && wizard.IsMaterial, 2))
                return "accepting the basics did not open the editor on the Material step";

            var editor = wizard.Editor!;
            // The id is captured as soon as the editor exists. The finally block can then remove
            // the draft even if a later comparison fails.
            draftId = editor.OpenSheetId;
            if (!ReferenceEquals(vm.Editor, editor))
                return "the editor the basics opened is not the page's editor";
            if (editor.Name != name)
                return $"the editor is named \"{editor.Name}\", not the name given in the basics";

            return null;
        }
        finally
        {
            // The wizard is closed first. The draft is soft-deleted only if the repository still
            // returns it by that id.
            vm.Wizard?.CloseCommand.Execute(null);
            if (draftId is { } id && await sheetRepo.GetByIdAsync(id) is { } draft)
                await CleanUpTempSheetAsync(sheetRepo, draft);
        }
    }
}
