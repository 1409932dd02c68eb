/*
 * Checks three things: that data-table row taps hand the row command the tapped row's own item,
 * that host contracts and every registered ViewModel resolve from the provider, and that shell
 * drawers float over the page or sit beside it as the window is resized. The four overlay guards
 * share one window scenario. AddDrawerOverlayChecksAsync starts that scenario once, and each guard
 * reads its own entry from the result dictionary. The scenario and the floating-checkout check
 * each open a shell inside WithPermissionsAsync with AdminKeys, work the real controls and close
 * the window in a finally block. Target widths are content widths in DIP, converted to physical
 * pixels through the rasterization scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Ui.Core.DependencyInjection;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Exercises <see cref="ShellWindow"/> and its host wiring against a real shell
/// window: row taps on data tables, the host's service registrations, and the
/// way drawers float over or sit beside the page as the window changes width.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Taps the first realized rows of <paramref name="table"/> and checks that its
    /// row command receives each row's own item, never the page ViewModel. When
    /// <paramref name="expectedIds"/> is given, every id must be found among the rows
    /// (through <paramref name="keyOf"/>) and handed over by a tap on its row.
    /// Returns null when every check passed, otherwise the failures joined.
    /// </summary>
    private static async Task<string?> CheckRowCommandOnTableAsync(
        DataTableShell table, object pageViewModel, Func<object, object?> keyOf, Guid[]? expectedIds)
    {
        // A guard that changes DataTableShell.RowCommand must restore it, and the
        // rows with it: the shell stays in the tree either way.
        var original = table.RowCommand;
        // Step [2] swaps in an empty source, so the original is kept here for the finally block to
        // put back.
        var originalSource = table.ItemsSource;
        // Received is read as the list of parameters the command was run with. Each check compares
        // its count before and after a tap.
        var recorder = new RecordingCommand();
        var repeater = table.RowsRepeater;
        try
        {
            table.RowCommand = recorder;
            // What kind of child the repeater holds is the rows' business, not
            // this guard's: the taps below only need elements the repeater realized.
            if (!await WaitUntilAsync(() => repeater.ItemsSourceView is { Count: > 0 }
                && repeater.TryGetElement(0) is not null, 2))
                return "no row element was realized in the table";
            // Read after the wait, so the view is non-null and holds at least one item.
            var view = repeater.ItemsSourceView;
            var failures = new List<string>();
            // The top rows are sampled once, by index.
            var sampled = 0;
            // At most three rows are sampled. With five items i runs 0 to 2, and with one item
            // only row 0 is sampled.
            for (var i = 0; i < Math.Min(view.Count, 3); i++)
            {
                // An index without a realized element is skipped and not counted, which is how
                // sampled can stay at zero.
                if (repeater.TryGetElement(i) is not FrameworkElement element)
                    continue;
                sampled++;
                // The same hit test a pointer tap takes, minus the pointer plumbing
                // a headless tree cannot stage.
                var beforeTap = recorder.Received.Count;
                // TryRunRowCommand reports whether a command ran. The row's item is read from the
                // view by the same index, for the reference comparison below.
                var invoked = table.TryRunRowCommand(element);
                var owner = view.GetAt(i);
                // A tap fails if nothing ran, if more or fewer than one call was recorded, or if
                // the last parameter is not that exact item.
                if (!invoked)
                    failures.Add($"[1] row {i}: the tap ran nothing");
                else if (recorder.Received.Count != beforeTap + 1
                         || !ReferenceEquals(recorder.Received[^1], owner))
                    failures.Add($"[1] row {i}: the command did not receive that row's item (got {recorder.Received.LastOrDefault()?.GetType().Name})");
                // This runs apart from the identity test so that a page ViewModel passed in place
                // of the row is named plainly. It is skipped when nothing ran, because the last
                // received value would then come from an earlier tap.
                if (invoked && ReferenceEquals(recorder.Received.LastOrDefault(), pageViewModel))
                    failures.Add($"[1] row {i}: the command received the page ViewModel");
            }
            if (sampled == 0) failures.Add("[1] no element could be tapped");

            // Every id handed over must reach the command on a tap of its own row.
            if (expectedIds is not null)
                foreach (var id in expectedIds)
                {
                    // By the row's identity, not by row text.
                    var index = Enumerable.Range(0, view.Count)
                        .FirstOrDefault(i => Equals(keyOf(view.GetAt(i)), id), -1);
                    // FirstOrDefault falls back to -1 when no item's key matches. An id whose row
                    // exists but was never realized fails with the same message.
                    if (index < 0 || repeater.TryGetElement(index) is not FrameworkElement element)
                    { failures.Add($"[1] temp row {id} was not realized"); continue; }
                    var before = recorder.Received.Count;
                    table.TryRunRowCommand(element);
                    // The parameter is compared by key through keyOf, not by reference, because
                    // the expected value here is only an id.
                    if (recorder.Received.Count != before + 1
                        || !Equals(keyOf(recorder.Received[^1]), id))
                        failures.Add($"[1] tapping the row of {id} did not hand over that package");
                }

            // A tap landing on a button inside a row must run that button's handler
            // and not the row's command.
            if (repeater.TryGetElement(0) is FrameworkElement rowForWidget)
            {
                // The row is passed as both the element and the boundary. A true answer means
                // every tap on the row would count as a button tap, so the row command could never
                // run.
                if (DataTableShell.IsInsideButton(rowForWidget, rowForWidget))
                    failures.Add("[1b] the row itself reads as a button, so no row tap would ever run");
                // Only the first ButtonBase descendant is tried. A row with no button skips this
                // part without failing.
                if (FindAllDescendants<ButtonBase>(rowForWidget).FirstOrDefault() is { } widget
                    && !DataTableShell.IsInsideButton(widget, rowForWidget))
                    failures.Add("[1b] a tap on a row's own button would also run the row command");
            }

            // A tap on an element the repeater has dropped must run nothing.
            var stale = repeater.TryGetElement(0);
            // Element 0 is captured before the source is replaced, so after the swap it is an
            // element the repeater no longer holds for any item.
            if (stale is FrameworkElement element0)
            {
                var before = recorder.Received.Count;
                // An empty list leaves the repeater with no items, so element0 belongs to no row.
                // The finally block restores the real source.
                table.ItemsSource = new List<object>();
                await Task.Delay(300);                    // let the repeater drop the rows
                // Forces a layout pass after the delay, so the repeater's realized elements match
                // the empty source before the tap.
                repeater.UpdateLayout();
                try
                {
                    // A true return and a newly recorded call both count as failures. An exception
                    // is caught and reported, so it does not end the check.
                    if (table.TryRunRowCommand(element0) || recorder.Received.Count != before)
                        failures.Add("[2] a tap on an element the repeater dropped still ran the command");
                }
                catch (Exception ex)
                { failures.Add($"[2] a tap on a dropped element threw {ex.GetType().Name}: {ex.Message}"); }
            }
            else
                failures.Add("[2] no element to drop");
            // And an element the repeater never realized must run nothing either.
            var foreign = new Border { DataContext = pageViewModel };
            // With the page ViewModel as its DataContext, a command run from this element would
            // receive that ViewModel, and the count comparison catches it.
            var beforeForeign = recorder.Received.Count;
            try
            {
                if (table.TryRunRowCommand(foreign) || recorder.Received.Count != beforeForeign)
                    failures.Add("[3] a tap on an element the repeater never realized still ran the command");
            }
            catch (Exception ex)
            { failures.Add($"[3] a tap on an unrealized element threw {ex.GetType().Name}: {ex.Message}"); }
            // Failures are joined with "; ", so two failures read "a; b", and none gives null.
            return failures.Count == 0 ? null : string.Join("; ", failures);
        }
        finally
        {
            // Runs on every return from the try, including the early one, so the table gets back
            // its own rows and then its own command.
            table.ItemsSource = originalSource;
            table.RowCommand = original;
        }
    }

    /// <summary>
    /// Both checkAsync calls are made before either is awaited, and WhenAll completes when both
    /// have.
    /// </summary>
    private static Task AddDependencyWiringChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
        => Task.WhenAll(
            checkAsync("di.host-contracts-are-registered",
                () => Task.FromResult(HostContractsAreRegistered(services))),
            checkAsync("di.every-viewmodel-resolves",
                () => Task.FromResult(EveryViewModelResolves(services))));

    /// <summary>
    /// A null from GetService and a thrown exception are both recorded per contract, so one broken
    /// registration does not hide the others.
    /// </summary>
    private static string? HostContractsAreRegistered(IServiceProvider services)
    {
        var failures = new List<string>();
        foreach (var contract in HostContracts)
        {
            try
            {
                if (services.GetService(contract) is null)
                    failures.Add($"{contract.Name} (not registered)");
            }
            catch (Exception ex)
            { failures.Add($"{contract.Name} ({ex.GetType().Name}: {ex.Message})"); }
        }
        return failures.Count == 0
            ? null
            : "host contracts that do not resolve: " + string.Join("; ", failures);
    }

    private static string? EveryViewModelResolves(IServiceProvider services)
    {
        // The registrations themselves are the list, so a ViewModel added later
        // is checked the moment it is registered.
        var viewModels = CoreServices.AddValdarexViewModels(new ServiceCollection())
            .Select(d => d.ServiceType)
            .Where(t => !ViewModelsNotConstructed.Contains(t))
            .ToList();
        // An empty list would make the loop below pass without checking anything, so it is
        // reported as a failure instead.
        if (viewModels.Count == 0)
            return "AddValdarexViewModels registered nothing";
        var failures = new List<string>();
        // Resolving through a scope lets scoped ViewModels construct. The scope and what it
        // created are disposed when the method returns.
        using var scope = services.CreateScope();
        foreach (var viewModel in viewModels)
        {
            try
            {
                if (scope.ServiceProvider.GetService(viewModel) is null)
                    failures.Add($"{viewModel.Name} (not registered)");
            }
            catch (Exception ex)
            { failures.Add($"{viewModel.Name} ({ex.GetType().Name}: {ex.Message})"); }
        }
        // Each failure entry is the type name followed by "(not registered)" or by the exception
        // type and message.
        return failures.Count == 0 ? null : "ViewModels that do not construct: " + string.Join("; ", failures);
    }

    private static async Task AddDrawerOverlayChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // One run of the scenario answers all four overlay guards.
        Task<Dictionary<string, string?>>? scenario = null;
        // The scenario starts inside the first guard's lambda through ??=, and later guards await
        // the same task and read their own key. Example: the first guard runs the scenario, and
        // the second finds the task already complete and returns results[DrawerOverlayInline].
        foreach (var guard in new[] { DrawerOverlayModes, DrawerOverlayInline, DrawerOverlayKeepsView, DrawerOverlayScrimTap })
            await checkAsync(guard, async () => (await (scenario ??= DrawerOverlayScenarioAsync(services)))[guard]);
        // The checkout check opens its own window and is not part of the shared scenario.
        await checkAsync(DrawerOverlayCheckout, () => FloatingCheckoutAsync(services));
    }

    /// <summary>
    /// Resizes the window so its content is <paramref name="contentWidth"/> DIP wide
    /// and waits for the layout to follow.
    /// </summary>
    private static async Task<bool> ResizeContentToAsync(Window window, double contentWidth)
    {
        // Example at a scale of 1.25: a content width of 784 gives (784 + 16) * 1.25 = 1000
        // physical pixels wide and 800 * 1.25 = 1000 high.
        var scale = ((FrameworkElement)window.Content).XamlRoot.RasterizationScale;
        window.AppWindow.Resize(new SizeInt32((int)((contentWidth + 16) * scale), (int)(800 * scale)));
        // The width counts as reached within 3 DIP. The result reflects only this wait, and the
        // pause that follows gives the drawer host time to settle.
        var ok = await WaitLongAsync(() =>
            Math.Abs(((FrameworkElement)window.Content).ActualWidth - contentWidth) <= 3);
        await Task.Delay(400);
        return ok;
    }

    private static async Task<Dictionary<string, string?>> DrawerOverlayScenarioAsync(IServiceProvider services)
    {
        var results = new Dictionary<string, string?>();
        // Holds either the window-open failure or the exception message. It fills every guard the
        // scenario left without a result.
        string? failure = null;
        try
        {
            // The lambda's own return value is unused. The results travel through the dictionary
            // and the failure variable.
            await WithPermissionsAsync<string?>(services, AdminKeys, async () =>
            {
                using var shellScope = services.CreateScope();
                var (window, shell, navigation, openFailure) = await OpenShellWindowAsync(services, shellScope);
                try
                {
                    if (openFailure is not null)
                    {
                        failure = openFailure;
                        return null;
                    }
                    // Fills results guard by guard and may return early, leaving the later guards
                    // empty.
                    await RunDrawerOverlayScenarioAsync(services, window, shell, results);
                }
                finally
                {
                    // Runs even when the open failed, so no window outlives the scenario.
                    CloseShellWindow(window, shell, navigation);
                }
                return null;
            });
        }
        catch (Exception ex)
        {
            failure = $"the scenario threw {ex.GetType().Name}: {ex.Message}";
        }
        // Every guard ends up with an entry, so the indexer in AddDrawerOverlayChecksAsync always
        // finds its key. Example: if the window never opens, all four guards get the open failure.
        // If the scenario stops after the narrow stage, the other three get "the scenario stopped
        // before this guard".
        foreach (var guard in new[] { DrawerOverlayModes, DrawerOverlayInline, DrawerOverlayKeepsView, DrawerOverlayScrimTap })
        {
            // A guard that passed holds null but still has its key, so it is not overwritten.
            if (!results.ContainsKey(guard))
                results[guard] = failure ?? "the scenario stopped before this guard";
        }
        return results;
    }

    private static async Task RunDrawerOverlayScenarioAsync(
        IServiceProvider services, ShellWindow window, ShellViewModel shell, Dictionary<string, string?> results)
    {
        var host = window.DrawerPanel;
        var area = window.SharedArea;
        var scrim = window.Scrim;

        // Narrow: a 480 DIP drawer beside the page would squeeze it, so the drawer floats.
        if (!await ResizeContentToAsync(window, 784))
        {
            results[DrawerOverlayModes] = $"the window never narrowed to ~784 DIP of content (it is {((FrameworkElement)window.Content).ActualWidth:0})";
            return;
        }
        // The page width is measured before the drawer opens, so the width with the drawer open
        // can be compared with it.
        var pageClosed = window.PageFrame.ActualWidth;
        // Not awaited. The stack count is polled instead.
        _ = shell.OpenExchangeRatesDrawerCommand.ExecuteAsync(null);
        if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
        {
            results[DrawerOverlayModes] = "the rates drawer never reached the stack";
            return;
        }
        // Kept so the mode-change stage can prove that the same view instance survives.
        var view = shell.DrawerStack[0].View;
        // The result is ignored. The IsFloating test below reports the outcome.
        await WaitLongAsync(() => host.IsFloating);
        await Task.Delay(400);
        var bad = new List<string>();
        var areaWidth = area.ActualWidth;
        if (!host.IsFloating)
            bad.Add($"the drawer is inline in a {areaWidth:0} DIP area (a 480 drawer leaves {areaWidth - 480:0} for the page)");
        if (scrim.Visibility != Visibility.Visible)
            bad.Add("the scrim is not visible");
        // A floating drawer must leave the page width unchanged, within 1 DIP.
        if (Math.Abs(window.PageFrame.ActualWidth - pageClosed) > 1)
            bad.Add($"the page is {window.PageFrame.ActualWidth:0.#} wide with the drawer open, {pageClosed:0.#} without it: it was squeezed");
        // The bounds are compared with 0 and the area width, so they are read in the area's
        // coordinates, with half a DIP of slack on each side.
        var drawerBounds = BoundsIn(host, area);
        if (drawerBounds.Left < -0.5 || drawerBounds.Right > areaWidth + 0.5)
            bad.Add($"the drawer spans {drawerBounds.Left:0.#}..{drawerBounds.Right:0.#}, outside the {areaWidth:0.#} DIP area");
        if (drawerBounds.Width > areaWidth + 0.5)
            bad.Add($"the drawer is {drawerBounds.Width:0.#} wide in a {areaWidth:0.#} area");
        var scrimBounds = BoundsIn(scrim, area);
        // The scrim must cover the area's full width, within 1 DIP.
        if (scrimBounds.Width < areaWidth - 1)
            bad.Add($"the scrim is {scrimBounds.Width:0.#} wide, the area {areaWidth:0.#}");
        results[DrawerOverlayModes] = bad.Count == 0 ? null : string.Join(" | ", bad);

        // Wide: the page keeps its room, so the drawer sits inline beside it.
        bad = new List<string>();
        // At 1092 DIP the page is expected to keep room beside a drawer.
        if (!await ResizeContentToAsync(window, 1092))
        {
            results[DrawerOverlayInline] = $"the window never widened to 1092 DIP of content (it is {((FrameworkElement)window.Content).ActualWidth:0})";
            return;
        }
        await WaitLongAsync(() => !host.IsFloating);
        await Task.Delay(300);
        areaWidth = area.ActualWidth;
        if (host.IsFloating)
            bad.Add($"the drawer still floats in a {areaWidth:0} DIP area (it leaves {areaWidth - 480:0} for the page)");
        if (scrim.Visibility != Visibility.Collapsed)
            bad.Add("the scrim is still visible");
        var pageOpen = window.PageFrame.ActualWidth;
        // Example: with a 1092 DIP area and a 480 DIP drawer, the page gets 612 DIP, which is
        // above the 540 floor.
        if (pageOpen < 540)
            bad.Add($"the page beside the inline drawer is only {pageOpen:0} DIP wide");
        // Inline, the page and the drawer must fill the area between them, within 1.5 DIP.
        if (Math.Abs(pageOpen + host.ActualWidth - areaWidth) > 1.5)
            bad.Add($"page {pageOpen:0.#} + drawer {host.ActualWidth:0.#} is not the area {areaWidth:0.#}");
        results[DrawerOverlayInline] = bad.Count == 0 ? null : string.Join(" | ", bad);

        // Narrow again: the same entry and the same view must survive the mode change.
        if (!await ResizeContentToAsync(window, 784))
        {
            results[DrawerOverlayKeepsView] = "the window never narrowed again";
            return;
        }
        await WaitLongAsync(() => host.IsFloating);
        await Task.Delay(300);
        bad = new List<string>();
        // The view's identity is compared only when exactly one entry is left, because otherwise
        // index 0 could be another drawer.
        if (shell.DrawerStack.Count != 1)
            bad.Add($"the stack has {shell.DrawerStack.Count} entries after the mode changed");
        else if (!ReferenceEquals(shell.DrawerStack[0].View, view))
            bad.Add("the entry's view is another instance");
        // A view that is not a FrameworkElement skips the mounting test.
        if (view is FrameworkElement viewElement
            && (!viewElement.IsLoaded || FindAncestor<DrawerHost>(viewElement) is null))
            bad.Add("the view is no longer mounted in the drawer");
        if (!host.IsFloating)
            bad.Add("the drawer did not float again");
        results[DrawerOverlayKeepsView] = bad.Count == 0 ? null : string.Join(" | ", bad);

        // Two stacked drawers: a scrim tap closes only the one on top.
        bad = new List<string>();
        // Yields either the currencies or a failure message, which becomes this guard's result.
        var (currencies, currenciesFailure) = await LoadCurrenciesAsync(services);
        if (currencies is null)
        {
            results[DrawerOverlayScrimTap] = currenciesFailure;
            return;
        }
        // Not awaited. The second drawer is detected by polling for a count of two.
        _ = services.GetRequiredService<IDialogService>().ShowOpenShiftDialogAsync(currencies);
        if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2, 2))
        {
            results[DrawerOverlayScrimTap] = "a second drawer never stacked";
            return;
        }
        // The bottom entry is kept, so the test can prove that the scrim closed the top entry and
        // left this one.
        var bottom = shell.DrawerStack[0];
        // Calls the window's scrim handler directly in place of a pointer tap.
        window.CloseTopDrawerFromScrim();
        if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
            bad.Add($"tapping the scrim left {shell.DrawerStack.Count} drawers, expected 1");
        else if (!ReferenceEquals(shell.DrawerStack[0], bottom))
            bad.Add("the scrim closed the drawer underneath, not the one on top");
        else if (!host.IsFloating || scrim.Visibility != Visibility.Visible)
            bad.Add("with one drawer left the scrim should still be up");
        // A second tap must close the last drawer. Only after that may the scrim collapse and the
        // host stop floating.
        window.CloseTopDrawerFromScrim();
        if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 0, 2))
            bad.Add("the second tap on the scrim did not close the last drawer");
        else if (!await WaitLongAsync(() => scrim.Visibility == Visibility.Collapsed && !host.IsFloating))
            bad.Add("the scrim stays up with no drawer open");
        results[DrawerOverlayScrimTap] = bad.Count == 0 ? null : string.Join(" | ", bad);
    }

    /// <summary>
    /// Opens the checkout drawer at a narrow width and checks that, floating, it keeps
    /// its summary at the top and its footer at the bottom, outside the scrolling body.
    /// </summary>
    private static async Task<string?> FloatingCheckoutAsync(IServiceProvider services)
        => await WithPermissionsAsync<string?>(services, AdminKeys, async () =>
        {
            using var shellScope = services.CreateScope();
            var (window, shell, navigation, openFailure) = await OpenShellWindowAsync(services, shellScope);
            // Resolved from the root provider and cleared before and after the check, so the added
            // product does not carry over into other checks.
            var cart = services.GetRequiredService<ICartService>();
            try
            {
                if (openFailure is not null)
                    return openFailure;
                cart.Clear();
                if (!await ResizeContentToAsync(window, 784))
                    return "the window never narrowed to ~784 DIP of content";
                // Navigation runs synchronously here, but the page appears later, so the page is
                // waited for.
                shell.NavigateToPosCommand.Execute(null);
                var page = await WaitForDescendantAsync<PosPage>(window.Content);
                if (page is null)
                    return "the shell did not show the POS";
                if (!await WaitUntilAsync(() => page.ViewModel is not null && page.ViewModel.Products.Count > 0, 2))
                    return "the POS never loaded a product";
                var vm = page.ViewModel;
                // Only a product with CanSell set can be added to the cart.
                var product = vm.Products.FirstOrDefault(p => p.CanSell);
                if (product is null)
                    return "no sellable product";
                var card = await WaitForSellableCardAsync(page, product.Product.Name);
                if (card?.AddToCartCommand is null)
                    return "no usable product card";
                // Runs the card's own command with its own parameter, the way a click would.
                card.AddToCartCommand.Execute(card.CommandParameter);
                // Checkout is only possible when CanExecute is true. The message names a missing
                // open shift as one likely cause.
                if (!vm.CheckoutCommand.CanExecute(null))
                    return "CheckoutCommand cannot execute (no open shift in this database?)";
                // Not awaited. The drawer's arrival is polled on the stack.
                _ = vm.CheckoutCommand.ExecuteAsync(null);
                if (!await WaitUntilAsync(() =>
                        shell.DrawerStack.Count > 0 && shell.DrawerStack[^1].View is CheckoutDialogView, 2))
                    return "the checkout drawer never opened";
                var view = (CheckoutDialogView)shell.DrawerStack[^1].View;
                // Waits until the drawer floats and the view has a measured height, then pauses
                // 400 ms before anything is measured.
                await WaitLongAsync(() => window.DrawerPanel.IsFloating && view.ActualHeight > 0);
                await Task.Delay(400);
                if (!window.DrawerPanel.IsFloating)
                    return "the checkout drawer is not floating at 784 DIP of content";
                // The parts are found by their XAML names inside the view.
                if (view.FindName("Footer") is not FrameworkElement footer
                    || view.FindName("Summary") is not FrameworkElement summary)
                    return "the checkout has no Summary / Footer";
                if (view.FindName("Body") is not ScrollViewer body)
                    return "the checkout has no scrolling body";
                var area = window.SharedArea;
                var bad = new List<string>();
                var viewBounds = BoundsIn(view, area);
                if (viewBounds.Right > area.ActualWidth + 0.5 || viewBounds.Left < -0.5)
                    bad.Add($"the checkout spans {viewBounds.Left:0.#}..{viewBounds.Right:0.#} of a {area.ActualWidth:0.#} area");
                // Summary and footer are measured in the view's coordinates, so the top of the
                // view is 0 and its bottom is view.ActualHeight.
                var summaryBounds = BoundsIn(summary, view);
                var footerBounds = BoundsIn(footer, view);
                if (summary.Visibility != Visibility.Visible || summaryBounds.Top < -0.5 || summaryBounds.Height < 1)
                    bad.Add($"the summary is not at the top (top {summaryBounds.Top:0.#}, height {summaryBounds.Height:0.#})");
                // The footer must end within 1 DIP of the view's bottom and have a real height.
                if (footer.Visibility != Visibility.Visible || footerBounds.Bottom > view.ActualHeight + 1 || footerBounds.Height < 1)
                    bad.Add($"the footer is not visible at the bottom (ends {footerBounds.Bottom:0.#} of {view.ActualHeight:0.#})");
                // Half a DIP of slack: a footer whose top is above the summary's bottom by more
                // than that counts as an overlap.
                if (footerBounds.Top < summaryBounds.Bottom - 0.5)
                    bad.Add("the footer overlaps the summary");
                // If the nearest ScrollViewer around the summary or the footer is the body, that
                // part scrolls with it.
                if (FindAncestor<ScrollViewer>(summary) == body || FindAncestor<ScrollViewer>(footer) == body)
                    bad.Add("summary or footer scroll with the body");
                return bad.Count == 0 ? null : string.Join(" | ", bad);
            }
            finally
            {
                // The window is closed first, then the cart is cleared again, so the cart is
                // emptied even on an early return.
                CloseShellWindow(window, shell, navigation);
                cart.Clear();
            }
        });

    private static async Task AddDrawerResizeChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // DrawerResizeRun is given the root provider through its services field, and its
        // CheckAsync result becomes the check's result.
        await checkAsync("responsive.drawer-resizes-live-floats-past-the-limit-and-remembers-its-width",
            () => new DrawerResizeRun { services = services }.CheckAsync());
        await checkAsync("responsive.checkout-keeps-summary-and-footer-at-its-widest",
            () => ResizedCheckoutAsync(services));
    }
}
