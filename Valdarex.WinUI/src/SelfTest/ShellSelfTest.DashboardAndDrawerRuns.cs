/*
 * Self-test routines for the WinUI shell. Each nested class holds what one check needs, and an
 * async method returns null when the check passes or a message naming the first or every mismatch.
 * The window-opening checks create a fresh scope from the root provider and mount the dashboard or
 * open a shell window. They drive the UI through commands, grip gestures and keys, then poll for
 * state and compare what is drawn with the view models. Nested finally blocks close the window
 * before the scope is disposed. The probe classes expose predicates for polling, and the overlay
 * guards share one lazily started scenario task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Account;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    private sealed partial class mb
    {
        /// <summary>
        /// Root provider; each check below creates its own scope from it, so scoped services do not
        /// carry over between runs.
        /// </summary>
        public System.IServiceProvider services;
        /// <summary>
        /// Name of a product set below its minimum; when null, the check that the ViewModel lists
        /// it is skipped.
        /// </summary>
        public string? seededName;

        /// <summary>
        /// Mounts the dashboard and compares the "AdminLowStock" card with the ViewModel's
        /// LowStockItems: row count, each name and units-left text, the hidden empty note and the
        /// link text. It returns the first mismatch, or null.
        /// </summary>
        internal async System.Threading.Tasks.Task<string?> CheckLowStockCardAsync()
        {
            // The scope is created outside both try blocks, so the outer finally disposes it even
            // when mounting throws before the window exists.
            var shellScope = ServiceProviderServiceExtensions.CreateScope(services);
            ShellWindow window;
            ShellViewModel shell;
            WinUiNavigationService navigation;

            try
            {
                (window, shell, navigation, var page, var failure) = await ShellSelfTest.MountDashboardAsync(services, shellScope);
                try
                {
                    // Returning here still runs the inner finally, so a failed mount still closes
                    // whatever window it opened.
                    if (failure is not null)
                    {
                        return failure;
                    }

                    var vm = page.ViewModel;
                    var card = (Valdarex.WinUI.Controls.LowStockCard)page.FindName("AdminLowStock");

                    // Counts descendants whose automation id is "LowStockCard.Row". It is
                    // re-evaluated on every poll, so the wait below sees rows as they are
                    // realized.
                    int RowsIn()
                    {
                        return System.Linq.Enumerable.Count<FrameworkElement>(ShellSelfTest.FindAllDescendants<FrameworkElement>(card), e => AutomationProperties.GetAutomationId(e) == "LowStockCard.Row");
                    }

                    // An empty list is a failure, because the setup placed at least one product
                    // under its minimum.
                    if (vm.LowStockItems.Count == 0)
                    {
                        return "the copy has no product under its minimum, even after one was put there";
                    }

                    // The card draws one row per alert the ViewModel loaded, with the alert's
                    // numbers on it.
                    if (!await ShellSelfTest.WaitLongAsync(
                            () => RowsIn() == vm.LowStockItems.Count))
                    {
                        return $"the card draws {RowsIn()} row(s), the ViewModel lists {vm.LowStockItems.Count}";
                    }

                    // Texts are gathered once and matched by exact string equality. A name and its
                    // UnitsLeft(row.Left) text only have to appear somewhere in the card, not in
                    // the same row.
                    var shown = ShellSelfTest.FindAllDescendants<TextBlock>(card).Select(t => t.Text).ToList();
                    foreach (var row in vm.LowStockItems)
                    {
                        if (!shown.Contains(row.Name))
                        {
                            return "the card does not list \"" + row.Name + "\"";
                        }

                        if (!shown.Contains(Valdarex.WinUI.Controls.LowStockCard.UnitsLeft(row.Left)))
                        {
                            return $"the card shows no \"{row.Left}\" remaining for \"{row.Name}\"";
                        }
                    }

                    // The seeded product is required only while fewer than five alerts are listed.
                    // With five or more, its absence is not reported.
                    if (seededName is not null && vm.LowStockItems.Count < 5
                        && !vm.LowStockItems.Any(i => i.Name == seededName))
                    {
                        return "\"" + seededName + "\" is under its minimum but the ViewModel does not list it";
                    }

                    // With rows present the "EmptyNote" TextBlock must not be visible.
                    if (((TextBlock)card.FindName("EmptyNote")).Visibility == Visibility.Visible)
                    {
                        return "the \"no alerts\" note shows although the card lists products";
                    }

                    // The card's link text must equal the ViewModel's string exactly.
                    if (card.LinkText != vm.LowStockAlertsLinkText)
                    {
                        return $"the link says \"{card.LinkText}\", the ViewModel \"{vm.LowStockAlertsLinkText}\"";
                    }

                    return null;
                }
                finally
                {
                    // The window is closed here, inside the scope, before the outer finally
                    // disposes the services it was built from.
                    ShellSelfTest.CloseShellWindow(window, shell, navigation);
                }
            }
            finally
            {
                if (shellScope != null)
                {
                    shellScope.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Provider shared by several ShortcutCheck instances, so each one only carries its own button
    /// data.
    /// </summary>
    private sealed class ShortcutServices
    {
        public System.IServiceProvider services;
    }

    /// <summary>
    /// One dashboard shortcut: the button's XAML name, a display name used in messages, and the
    /// shell section it should activate.
    /// </summary>
    private sealed class ShortcutCheck
    {
        public string button;
        public string name;
        public string section;
        public ShellSelfTest.ShortcutServices shared;

        /// <summary>
        /// Mounts the dashboard, waits for the button's command to exist and allow execution, runs
        /// it and waits for ActiveSection to equal section. For "products" it also requires the
        /// catalogue ViewModel with its low-stock filter on.
        /// </summary>
        internal async System.Threading.Tasks.Task<string?> CheckAsync()
        {
            Valdarex.Ui.Core.Shell.ShellViewModel shell;
            var shellScope = ServiceProviderServiceExtensions.CreateScope(shared.services);
            Valdarex.WinUI.Shell.ShellWindow window;
            Valdarex.WinUI.Navigation.WinUiNavigationService navigation;

            try
            {
                (window, shell, navigation, var page, var failure) = await ShellSelfTest.MountDashboardAsync(shared.services, shellScope);
                try
                {
                    if (failure is not null)
                    {
                        return failure;
                    }

                    var target = (Button)page.FindName(button);

                    // target.Command is read inside the lambda on each poll, so a command bound
                    // after mounting is still seen. The check fails if no executable command
                    // appears within the wait.
                    if (!await ShellSelfTest.WaitUntilAsync(() => { ICommand c = target.Command; return c != null && c.CanExecute(null); }, 2))
                    {
                        return "\"" + name + "\" is not available although the user holds the permission and the sidebar shows the entry";
                    }

                    // Runs only after CanExecute(null) returned true.
                    target.Command.Execute(null);
                    if (!await ShellSelfTest.WaitUntilAsync(() => shell.ActiveSection == section, 2))
                    {
                        return $"\"{name}\" left the shell in \"{shell.ActiveSection}\", not \"{section}\"";
                    }

                    // Only the "products" section gets the extra catalogue check; other sections
                    // pass once ActiveSection matches.
                    if (section == "products")
                    {
                        object host = shell.CurrentViewModel;
                        // The 'as' cast yields null when the current ViewModel is any other type,
                        // which is reported as the catalogue not opening.
                        var catalog = host as ProductCatalogViewModel;
                        if (catalog is null)
                        {
                            return "\"Entrada de stock\" did not open the catalogue";
                        }

                        // The filter is polled rather than read once, so a flag set after
                        // navigation completes still passes.
                        if (!await ShellSelfTest.WaitUntilAsync(() => catalog.ProductsViewModel.OnlyLowStock, 2))
                        {
                            return "\"Entrada de stock\" opened the catalogue without the low-stock filter ShellViewModel.NavigateToStock applies";
                        }
                    }

                    return null;
                }
                finally
                {
                    ShellSelfTest.CloseShellWindow(window, shell, navigation);
                }
            }
            finally
            {
                if (shellScope != null)
                {
                    shellScope.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// The two packages a purchases check expects to find listed.
    /// </summary>
    private sealed class PackagePair
    {
        public Valdarex.Purchasing.Entities.Package first;
        public Valdarex.Purchasing.Entities.Package second;
    }

    /// <summary>
    /// Predicates over a mounted PurchasesPage, meant to be passed to the polling helpers.
    /// </summary>
    private sealed class PurchasesPageProbe
    {
        public Valdarex.WinUI.Views.PurchasesPage page;
        public ShellSelfTest.PackagePair pair;

        internal bool IsLoaded()
        {
            // Loaded means a ViewModel exists, its SortOptions are non-empty and IsLoading is
            // false; all three must hold.
            return page.ViewModel != null && page.ViewModel.SortOptions.Count > 0 && !page.ViewModel.IsLoading;
        }

        internal bool ListsBoth()
        {
            // Matching is by Id, in any order and position in Packages.
            return page.ViewModel.Packages.Any(p => p.Id == pair.first.Id)
                && page.ViewModel.Packages.Any(p => p.Id == pair.second.Id);
        }

        internal bool ShowsDataTable()
        {
            // A non-null XamlRoot means the page is in a live visual tree; at least one
            // DataTableShell must then be among its descendants.
            return page.XamlRoot != null && ShellSelfTest.FindDescendants<DataTableShell>(page).Count > 0;
        }
    }

    /// <summary>
    /// Holds the overlay scenario task so that many guards can read results from a single run.
    /// </summary>
    private sealed class DrawerOverlayRun
    {
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string?>> scenario;
        public System.IServiceProvider services;

        internal Task<Dictionary<string, string?>> ScenarioAsync()
        {
            // The first call starts the scenario and stores the task. Later calls return the same
            // task, so every guard awaits one run and reads its own entry from the shared
            // dictionary.
            return scenario ??= ShellSelfTest.DrawerOverlayScenarioAsync(services);
        }

        internal Task<string?> RunFloatingCheckoutAsync()
        {
            // Unlike the scenario, this is not cached: each call starts a new floating-checkout
            // run.
            return ShellSelfTest.FloatingCheckoutAsync(services);
        }
    }

    /// <summary>
    /// One named guard whose result lives in the shared scenario dictionary under the key guard.
    /// </summary>
    private sealed class DrawerOverlayGuard
    {
        public string guard;
        public ShellSelfTest.DrawerOverlayRun run;

        internal async System.Threading.Tasks.Task<string?> CheckAsync()
        {
            // A present key returns its stored value, where null means pass. A missing key means
            // the scenario stopped before this guard and is reported as a failure.
            return (await run.ScenarioAsync()).TryGetValue(guard, out string? failure) ? failure : "the scenario did not reach this guard";
        }
    }

    /// <summary>
    /// Exercises resizing of the exchange-rates drawer through its grip.
    /// </summary>
    private sealed class DrawerResizeRun
    {
        public System.IServiceProvider services;

        /// <summary>
        /// Widens the content to about 1500 DIP, opens the rates drawer, and checks its default
        /// width and that the grip is visible and named. It then runs seven numbered steps that
        /// collect tagged failures instead of stopping early. Only a drawer that will not open or
        /// close ends the run at once.
        /// </summary>
        internal async System.Threading.Tasks.Task<string?> CheckAsync()
        {
            Valdarex.Ui.Core.Shell.ShellViewModel shell;
            var shellScope = ServiceProviderServiceExtensions.CreateScope(services);
            Valdarex.WinUI.Shell.ShellWindow window;
            Valdarex.WinUI.Navigation.WinUiNavigationService navigation;

            try
            {
                (window, shell, navigation, var failure) = await ShellSelfTest.OpenShellWindowAsync(services, shellScope);
                try
                {
                    if (failure != null)
                    {
                        return failure;
                    }

                    // Starts the open command, polls until exactly one drawer is on the stack,
                    // then pauses 300 ms before any width is read. It returns false if the drawer
                    // does not appear within the wait.
                    async Task<bool> OpenRatesDrawerAsync()
                    {
                        // The returned task is not awaited here; the DrawerStack poll below is
                        // what confirms the drawer opened.
                        shell.OpenExchangeRatesDrawerCommand.ExecuteAsync(null);
                        if (!await ShellSelfTest.WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
                        {
                            return false;
                        }

                        await Task.Delay(300);
                        return true;
                    }

                    var host = window.DrawerPanel;
                    var grip = host.Grip;
                    // At 1500 DIP of content, the default drawer and the page are expected to fit
                    // side by side, so the drawer starts inline.
                    if (!await ShellSelfTest.ResizeContentToAsync(window, 1500))
                    {
                        return "the window never widened to ~1500 DIP of content";
                    }

                    if (!await OpenRatesDrawerAsync())
                    {
                        return "the rates drawer never opened";
                    }

                    var area = window.SharedArea;
                    double baseWidth = host.CurrentWidth;
                    double defaultWidth = host.DefaultWidth;
                    // A 0.5 DIP tolerance absorbs layout rounding; e.g. 399.6 against a default of
                    // 400 still passes.
                    if (Math.Abs(baseWidth - defaultWidth) > 0.5)
                    {
                        return $"the drawer opened at {baseWidth:0.#}, not its default {defaultWidth:0.#}";
                    }

                    // A grip under 5 DIP wide counts as absent, even when its Visibility is
                    // Visible.
                    if (grip.ActualWidth < 5 || grip.Visibility != Visibility.Visible)
                    {
                        return "the drawer has no visible grip";
                    }

                    if (string.IsNullOrEmpty(AutomationProperties.GetName(grip)))
                    {
                        return "the grip has no automation name";
                    }

                    // Each entry is prefixed with its step number, so one run reports every broken
                    // step.
                    var failures = new List<string>();
                    double pageBefore = window.PageFrame.ActualWidth;

                    // 1. A small drag makes the panel exactly that much wider, and the page beside
                    //    it keeps exactly that much less.
                    grip.Begin(900);
                    // One gesture runs from Begin(900) through End() below. Moving the pointer
                    // from 900 to 800 is 100 DIP to the left, which must widen the drawer by 100.
                    // For example, a 400 default gives 500, and the page frame loses the same 100
                    // within 2 DIP.
                    grip.Drag(800);
                    await Task.Delay(250);
                    if (Math.Abs(host.CurrentWidth - (baseWidth + 100)) > 1)
                    {
                        failures.Add($"[1] a 100 DIP drag gave {host.CurrentWidth:0.#}, expected {baseWidth + 100:0.#}");
                    }

                    if (host.IsFloating)
                    {
                        failures.Add("[1] the drawer floats at a width that leaves the page its room");
                    }

                    if (Math.Abs(window.PageFrame.ActualWidth - (pageBefore - 100)) > 2)
                    {
                        failures.Add($"[1] the page is {window.PageFrame.ActualWidth:0.#}, expected {pageBefore - 100:0.#}");
                    }

                    // 559 DIP is the smallest page width accepted beside an inline drawer.
                    if (window.PageFrame.ActualWidth < 559)
                    {
                        failures.Add("[1] the page is under its minimum beside an inline drawer");
                    }

                    // 2. Dragged back to the floor it stops there.
                    grip.Drag(1500);
                    // Pointer at 1500 is 600 DIP right of the start and would ask for base minus
                    // 600. Because the base equals the default, the width must stop at the
                    // default, which acts as the floor.
                    await Task.Delay(250);
                    if (Math.Abs(host.CurrentWidth - defaultWidth) > 1)
                    {
                        failures.Add($"[2] dragged to the right it is {host.CurrentWidth:0.#}, the floor is {defaultWidth:0.#}");
                    }

                    // 3. Dragged to the left past what fits, it floats: overlaying and over a veil.
                    grip.Drag(-3000);
                    // Pointer at -3000 is 3900 DIP left of the start, far wider than the area. The
                    // drawer must float with the scrim shown, and its width must not exceed
                    // SharedArea by more than 0.5.
                    await Task.Delay(300);
                    // The state is checked after the wait whatever the wait returned, so a timeout
                    // shows up as the failure on the next line.
                    await ShellSelfTest.WaitLongAsync(() => host.IsFloating);
                    if (!host.IsFloating)
                    {
                        failures.Add("[3] dragged past the limit the drawer still squeezes the page");
                    }

                    if (window.Scrim.Visibility != Visibility.Visible)
                    {
                        failures.Add("[3] no veil while it floats");
                    }

                    if (host.CurrentWidth > area.ActualWidth + 0.5)
                    {
                        failures.Add($"[3] the drawer is {host.CurrentWidth:0.#} wide in a {area.ActualWidth:0.#} area");
                    }

                    // 4. Narrowed back to where it fits, it returns inline at the dragged width.
                    grip.Drag(800);
                    // Back at pointer 800, the same position as step 1, so the drawer must return
                    // inline at base plus 100 within the same gesture.
                    await Task.Delay(300);
                    await ShellSelfTest.WaitLongAsync(() => !host.IsFloating);
                    if (host.IsFloating)
                    {
                        failures.Add($"[4] narrowing the drawer did not bring it back inline (width {host.CurrentWidth:0.#}, available {host.AvailableWidth:0.#}, area {area.ActualWidth:0.#})");
                    }

                    // The width recorded here is what step 5 expects after the drawer is reopened.
                    double chosen = host.CurrentWidth;
                    if (Math.Abs(chosen - (baseWidth + 100)) > 1)
                    {
                        failures.Add($"[4] a 100 DIP drag gave {chosen:0.#}, expected {baseWidth + 100:0.#}");
                    }

                    // Ends the gesture that Begin(900) started; steps 5 to 7 rely on the width
                    // left at this point.
                    grip.End();

                    // 5. It reopens at the width the user chose.
                    shell.CloseDrawerCommand.Execute(null);
                    // Closing is a hard failure, because the reopen checks that follow depend on
                    // an empty stack.
                    if (!await ShellSelfTest.WaitUntilAsync(() => shell.DrawerStack.Count == 0, 2))
                    {
                        return "the drawer did not close";
                    }

                    if (!await OpenRatesDrawerAsync())
                    {
                        return "the rates drawer did not reopen";
                    }

                    // The reopened drawer must come back at the width left by the drag, not at the
                    // default.
                    if (Math.Abs(host.CurrentWidth - chosen) > 1)
                    {
                        failures.Add($"[5] reopened at {host.CurrentWidth:0.#}, was left at {chosen:0.#}");
                    }

                    // 6. Arrow keys move the grip 32 DIP at a time.
                    double before = host.CurrentWidth;
                    // Left widens the drawer by 32 DIP, matching how leftward drags widen it; the
                    // following Right must undo it. For example, 500 goes to 532 and then back to
                    // 500.
                    grip.Nudge(VirtualKey.Left);
                    await Task.Delay(200);
                    if (Math.Abs(host.CurrentWidth - (before + 32)) > 1)
                    {
                        failures.Add($"[6] Left gave {host.CurrentWidth:0.#}, expected {before + 32:0.#}");
                    }

                    grip.Nudge(VirtualKey.Right);
                    await Task.Delay(200);
                    if (Math.Abs(host.CurrentWidth - before) > 1)
                    {
                        failures.Add($"[6] Right gave {host.CurrentWidth:0.#}, expected {before:0.#}");
                    }

                    // 7. A reset restores the default, and the next open keeps it.
                    grip.Reset();
                    // Reset must restore the default width regardless of the nudged width.
                    await Task.Delay(250);
                    if (Math.Abs(host.CurrentWidth - defaultWidth) > 1)
                    {
                        failures.Add($"[7] reset gave {host.CurrentWidth:0.#}, the default is {defaultWidth:0.#}");
                    }

                    // Closing and reopening checks that the reset value, not the earlier dragged
                    // width, is the one remembered.
                    shell.CloseDrawerCommand.Execute(null);
                    // A drawer that did not close shows up through the reopen that follows, which
                    // returns a failure if the stack never reaches one drawer.
                    await ShellSelfTest.WaitUntilAsync(() => shell.DrawerStack.Count == 0, 2);
                    if (!await OpenRatesDrawerAsync())
                    {
                        return "the rates drawer did not reopen after the reset";
                    }

                    if (Math.Abs(host.CurrentWidth - defaultWidth) > 1)
                    {
                        failures.Add($"[7] reopened at {host.CurrentWidth:0.#} after a reset, the default is {defaultWidth:0.#}");
                    }

                    shell.CloseDrawerCommand.Execute(null);
                    await ShellSelfTest.WaitUntilAsync(() => shell.DrawerStack.Count == 0, 2);
                    // Null when every step passed; otherwise all tagged messages joined with " |
                    // ".
                    return failures.Count == 0 ? null : string.Join(" | ", failures);
                }
                finally
                {
                    ShellSelfTest.CloseShellWindow(window, shell, navigation);
                }
            }
            finally
            {
                if (shellScope != null)
                {
                    shellScope.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Checks the account entry of the shell's user menu and the drawer it opens.
    /// </summary>
    private sealed class AccountMenuRun
    {
        public System.IServiceProvider services;

        /// <summary>
        /// The first MenuFlyoutItem must read the localized "Str_Account_Title" and carry a
        /// command. Running it must put an AccountViewModel drawer on the stack with the same
        /// title, two languages, and the named language, password and PIN elements in its view.
        /// </summary>
        internal async System.Threading.Tasks.Task<string?> CheckAsync()
        {
            Valdarex.Ui.Core.Shell.ShellViewModel shell;
            var shellScope = ServiceProviderServiceExtensions.CreateScope(services);
            Valdarex.WinUI.Shell.ShellWindow window;
            Valdarex.WinUI.Navigation.WinUiNavigationService navigation;

            try
            {
                (window, shell, navigation, var failure) = await ShellSelfTest.OpenShellWindowAsync(services, shellScope);
                try
                {
                    if (failure != null)
                    {
                        return failure;
                    }

                    // The localization service is resolved from the root provider, not the shell
                    // scope.
                    var loc = ServiceProviderServiceExtensions.GetRequiredService<Valdarex.Ui.Core.Localization.ILocalizationService>(services);
                    // OfType skips menu entries that are not MenuFlyoutItem, such as separators,
                    // before taking the first one.
                    var item = System.Linq.Enumerable.FirstOrDefault<MenuFlyoutItem>(System.Linq.Enumerable.OfType<MenuFlyoutItem>(window.AccountMenu.Items));
                    if (item == null)
                    {
                        return "the user menu has no entries";
                    }

                    if (item.Text != loc.Get("Str_Account_Title"))
                    {
                        return $"the first user menu entry reads \"{item.Text}\", expected \"{loc.Get("Str_Account_Title")}\"";
                    }

                    if (item.Command == null)
                    {
                        return "the Mi cuenta entry has no command";
                    }

                    item.Command.Execute(null);
                    if (!await ShellSelfTest.WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                    {
                        return "Mi cuenta never opened a drawer";
                    }

                    var drawers = shell.DrawerStack;
                    // The last entry of DrawerStack is taken as the drawer the command just
                    // opened.
                    var drawer = drawers[drawers.Count - 1];
                    var account = drawer.ViewModel as Valdarex.Ui.Core.Views.Account.AccountViewModel;
                    if (account is null)
                    {
                        return "the drawer is not the account drawer";
                    }

                    if (drawer.Title != loc.Get("Str_Account_Title"))
                    {
                        return "the drawer title is \"" + drawer.Title + "\"";
                    }

                    // Exactly two language options are required; any other count fails.
                    if (account.Languages.Count != 2)
                    {
                        return $"the language selector offers {account.Languages.Count} options, expected 2";
                    }

                    object view = drawer.View;
                    // The pattern both rejects non-XAML views and binds host for the element
                    // search.
                    if (!(view is DependencyObject host))
                    {
                        return "the drawer view is not a XAML object";
                    }

                    string[] names = { "LanguageTitle", "PasswordTitle", "NewPinBox" };
                    var found = names.Select(n => ShellSelfTest.FindNamedElement(host, n)).ToList();
                    // The index pairs each name with its lookup result. If only "NewPinBox" is
                    // missing, the message is "the drawer lacks: NewPinBox".
                    var missing = names.Where((_, i) => found[i] == null).ToList();
                    if (missing.Count > 0)
                    {
                        return "the drawer lacks: " + string.Join(", ", missing);
                    }

                    ((System.Windows.Input.ICommand)shell.CloseDrawerCommand).Execute(null);
                    return null;
                }
                finally
                {
                    ShellSelfTest.CloseShellWindow(window, shell, navigation);
                }
            }
            finally
            {
                if (shellScope != null)
                {
                    shellScope.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Feeds an ItemsRepeater with alternating photo and no-photo items and inspects the
    /// ProductPhoto cells it realizes.
    /// </summary>
    private sealed class PhotoCellRun
    {
        public Valdarex.Ui.Core.Services.IProductImageEncoder encoder;
        public byte[] picture;
        public Microsoft.UI.Xaml.Controls.ItemsRepeater repeater;

        /// <summary>
        /// Returns count items starting at absolute index skip: even indexes get a decoded
        /// thumbnail, odd ones the string "none". For example, skip 3 and count 4 give indexes 3 to
        /// 6, which yield none, image, none, image. Parity follows the absolute index, so the
        /// alternation continues across pages.
        /// </summary>
        internal List<object> LoadPage(int count, int skip)
        {
            return System.Linq.Enumerable.ToList<object>(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(skip, count), i =>
            {
                if (i % 2 != 0)
                {
                    return (object)"none";
                }

                // The same picture bytes are decoded once per even index, at the encoder's
                // thumbnail size.
                return encoder.Decode(picture, encoder.ThumbnailSize);
            }));
        }

        internal bool HasRealizedPhotos()
        {
            // True as soon as any ProductPhoto has been realized, so it can serve as a readiness
            // predicate before CheckCells.
            return System.Linq.Enumerable.Any(ShellSelfTest.FindAllDescendants<Valdarex.WinUI.Controls.ProductPhoto>(repeater));
        }

        /// <summary>
        /// Each realized cell must show a photo exactly when its Source is an ImageSource. An empty
        /// repeater is also a failure, and step prefixes each message.
        /// </summary>
        internal string? CheckCells(string step)
        {
            var cells = System.Linq.Enumerable.ToList(ShellSelfTest.FindAllDescendants<Valdarex.WinUI.Controls.ProductPhoto>(repeater));
            if (cells.Count == 0)
            {
                return step + ": nothing realized";
            }

            foreach (var cell in cells)
            {
                // Any source that is not an ImageSource, such as the "none" string or null, counts
                // as no picture.
                bool hasPicture = cell.Source is Microsoft.UI.Xaml.Media.ImageSource;
                if (cell.ShowsPhoto != hasPicture)
                {
                    return $"{step}: a ProductPhoto whose source is {(hasPicture ? "an image" : "none")} shows {(cell.ShowsPhoto ? "a photo" : "the placeholder")}";
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Polling predicates over the install wizard. Most require both the ViewModel's Step and the
    /// matching panel shown in the view, so state and visuals must agree.
    /// </summary>
    private sealed class InstallWizardSteps
    {
        public Valdarex.Ui.Core.Views.Install.InstallWizardViewModel vm;
        public Valdarex.WinUI.Views.InstallWizardContent view;

        internal bool ShowsInstanceNameStep()
        {
            return vm.Step == Valdarex.Ui.Core.Views.Install.InstallWizardStep.InstanceName && ShellSelfTest.IsShown(view, "InstanceNameStep");
        }

        internal bool HasError()
        {
            return vm.HasError;
        }

        /// <summary>
        /// Exact match on a fixed test input; any other text, including different casing, is false.
        /// </summary>
        internal bool HoldsGuardBusinessName()
        {
            return vm.InstanceNameInput == "Guard business";
        }

        internal bool IsOnLocalStep()
        {
            return vm.Step == Valdarex.Ui.Core.Views.Install.InstallWizardStep.Local;
        }

        /// <summary>
        /// Checks only the view, unlike ShowsLocalStep, which also requires the ViewModel to be on
        /// the Local step.
        /// </summary>
        internal bool ShowsLocalPanel()
        {
            return ShellSelfTest.IsShown(view, "LocalStep");
        }

        internal bool ShowsActivationStep()
        {
            return vm.Step == Valdarex.Ui.Core.Views.Install.InstallWizardStep.Activation && ShellSelfTest.IsShown(view, "ActivationStep");
        }

        internal bool ShowsLocalStep()
        {
            return vm.Step == Valdarex.Ui.Core.Views.Install.InstallWizardStep.Local && ShellSelfTest.IsShown(view, "LocalStep");
        }
    }

    /// <summary>
    /// Reads the wizard's admin password so a check can tell a partial entry from a complete one.
    /// </summary>
    private sealed class InstallWizardPassword
    {
        public Valdarex.WinUI.Views.InstallWizardContent view;
        public Valdarex.Ui.Core.Views.Install.InstallWizardViewModel vm;

        internal bool ShowsLocalStep()
        {
            return ShellSelfTest.IsShown(view, "LocalStep");
        }

        internal string ReadAdminPassword()
        {
            // GetGetMethod(true) also returns a non-public getter, so the value is read even when
            // AdminPassword is not publicly readable.
            return (string)typeof(Valdarex.Ui.Core.Views.Install.InstallWizardViewModel).GetProperty("AdminPassword").GetGetMethod(true).Invoke(vm, null);
        }

        internal bool HoldsShortPassword()
        {
            // Compares against the short test entry; the full entry below is a different string,
            // so at most one of the two holds.
            return ReadAdminPassword() == "abc";
        }

        internal bool HoldsFullPassword()
        {
            return ReadAdminPassword() == "abcdef0";
        }
    }

    private sealed partial class ot
    {
        public System.IServiceProvider services;
    }
}
