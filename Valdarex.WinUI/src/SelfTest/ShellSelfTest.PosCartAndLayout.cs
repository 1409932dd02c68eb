/*
 * Point-of-sale self-test checks that share one routine. Each restores the session, creates a
 * shell scope whose ShellViewModel becomes the drawer host's shell, and clears the cart service
 * taken from the root provider. It then mounts PosPage in a new Frame inside an off-screen Window.
 * Every finally block clears the navigation frame, closes the window and clears the cart again, so
 * no check sees another's lines or page. AddPosLayoutChecksAsync and AddPosNoShiftChecksAsync
 * register checks by passing a name and a factory to the caller's checkAsync callback, awaiting
 * each in turn.
 */
using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Self-test checks that mount the real point-of-sale page in an off-screen
/// window, drive it through its own commands and read its state back.
/// </summary>
public static partial class ShellSelfTest
{
    /// <summary>
    /// Adds a real catalogued line, edits it through the drawer dialog and checks that the values
    /// are written back to that same line object. It then adds a free line through the same dialog
    /// type and checks its description and subtotal.
    /// </summary>
    private static async Task<string?> CartLineDialogsWriteBackAsync(IServiceProvider services)
    {
        // Restores the session before anything else, since the page and its services are read
        // under it.
        RestoreSessionIfNeeded(services);

        // The shell lives in its own scope, disposed when the check ends, and is handed to the
        // drawer host so the drawers opened by the commands land in this shell's DrawerStack.
        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);

        var cartService = services.GetRequiredService<ICartService>();
        // The cart service comes from the root provider, not the scope, so it is cleared first, or
        // the count checks below would see earlier lines.
        cartService.Clear();

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            // Unlike MountPosForTapAsync, this mount moves the window off-screen but keeps its
            // default size.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<PosViewModel>();

            if (frame.Content is not PosPage { } page)
                return "navigating to PosViewModel did not produce a PosPage";
            // The product list loads asynchronously; without this wait, FirstOrDefault below could
            // see an empty list.
            if (!await WaitUntilAsync(() => page.ViewModel != null && page.ViewModel.Products.Count > 0))
                return "PosViewModel never loaded a product for this check to act on";

            var vm = page.ViewModel!;
            // Only a row with CanSell can be added through its tile's command.
            var row = vm.Products.FirstOrDefault(p => p.CanSell);
            if (row == null)
                return "no sellable product is loaded to put a real line in the cart";
            // The line goes in through the realized tile's own command and parameter, the same
            // path a tap takes.
            var card = await WaitForSellableCardAsync(page, row.Product.Name);
            if (card?.AddToCartCommand == null)
                return "no usable ProductCard was realized for the sellable product";

            card.AddToCartCommand.Execute(card.CommandParameter);
            if (vm.Cart.Count != 1)
                return $"expected one real line in the cart, found {vm.Cart.Count}";

            var line = vm.Cart[0];

            // The edit task stays pending while its drawer is open; its completion later marks
            // that Confirm closed the drawer.
            var editTask = vm.EditLineCommand.ExecuteAsync(line);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || editTask.IsCompleted))
                return "EditLineCommand neither opened a drawer nor completed";
            if (editTask.IsFaulted)
                return $"EditLineCommand threw {editTask.Exception!.GetBaseException().GetType().Name}: "
                       + editTask.Exception.GetBaseException().Message;
            // A command that completes without faulting and without opening a drawer is reported
            // separately from one that threw.
            if (shell.DrawerStack.Count == 0)
                return "EditLineCommand completed but the DrawerStack stayed empty";

            var editVm = shell.DrawerStack[shell.DrawerStack.Count - 1].ViewModel as CartLineDialogViewModel;
            if (editVm == null)
                return "the top drawer is not a CartLineDialogViewModel after EditLineCommand";
            if (shell.DrawerStack[shell.DrawerStack.Count - 1].View is not Views.CartLineDialogView)
                return "the edit drawer's view is not a CartLineDialogView";
            // A catalogued line being edited must report both flags; the free-line dialog below
            // must report neither.
            if (!editVm.IsEditing || !editVm.IsCatalogued)
                return "the edit dialog does not report IsEditing and IsCatalogued for a catalogued line";
            if (editVm.Description != line.Description)
                return "the edit dialog was not pre-filled with the line's description";

            // New description, quantity and price are set, so each of the three values is checked
            // for write-back after Confirm.
            editVm.Description = "E38 self-test edited";
            editVm.Quantity = 3m;
            editVm.UnitPrice = 7.5m;
            editVm.ConfirmCommand.Execute(null);
            if (!await WaitUntilAsync(() => editTask.IsCompleted))
                return "confirming the edit did not close the drawer";
            // The same line object read at the start is checked, proving the edit changed that
            // line rather than adding a new one.
            if (line.Description != "E38 self-test edited" || line.Quantity != 3m || line.UnitPrice != 7.5m)
                return $"the cart line reads \"{line.Description}\" x{line.Quantity} @{line.UnitPrice} after confirming the edit";

            // The free-line command reuses CartLineDialogViewModel, so the same drawer checks are
            // repeated for it.
            var addTask = vm.AddFreeLineCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || addTask.IsCompleted))
                return "AddFreeLineCommand neither opened a drawer nor completed";
            if (addTask.IsFaulted)
                return $"AddFreeLineCommand threw {addTask.Exception!.GetBaseException().GetType().Name}: "
                       + addTask.Exception.GetBaseException().Message;
            if (shell.DrawerStack.Count == 0)
                return "AddFreeLineCommand completed but the DrawerStack stayed empty";

            var addVm = shell.DrawerStack[shell.DrawerStack.Count - 1].ViewModel as CartLineDialogViewModel;
            if (addVm == null)
                return "the top drawer is not a CartLineDialogViewModel after AddFreeLineCommand";
            if (addVm.IsEditing || addVm.IsCatalogued)
                return "the add dialog claims to be editing a catalogued line";

            addVm.Description = "E38 self-test free line";
            addVm.Quantity = 2m;
            addVm.UnitPrice = 5m;
            addVm.ConfirmCommand.Execute(null);
            if (!await WaitUntilAsync(() => addTask.IsCompleted))
                return "confirming the new line did not close the drawer";
            // The free line must be appended as the second line, and its subtotal must be 2 x 5 =
            // 10.
            if (vm.Cart.Count != 2
                || vm.Cart[1].Description != "E38 self-test free line"
                || vm.Cart[1].Subtotal != 10m)
                return $"the cart does not hold the new free line (count {vm.Cart.Count})";

            return null;
        }
        finally
        {
            // If a step failed while a drawer was open, one CloseDrawerCommand closes the top
            // drawer before the frame is cleared.
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            navigation.ClearFrame();
            window.Close();
            cartService.Clear();
        }
    }

    /// <summary>
    /// With both line switches saved as off, the counter must hide the add-free-line and edit-line
    /// actions and refuse their commands; the stored settings are put back afterwards.
    /// </summary>
    private static async Task<string?> OptionalLinesHiddenWhenOffAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        var shell = shellScope.ServiceProvider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);

        var settings = shellScope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        var orgId = shellScope.ServiceProvider.GetRequiredService<ISessionService>().OrganizationId;
        var cartService = services.GetRequiredService<ICartService>();
        cartService.Clear();

        // The current payloads are read before being overwritten, so the finally block can restore
        // them.
        var freeLinesBefore = await settings.GetAsync(orgId, "app", "pos_free_lines");
        var editLinesBefore = await settings.GetAsync(orgId, "app", "pos_edit_lines");
        // A null entry means no setting was stored; on restore, the serialized true value is
        // written in its place.
        var before = new[] { freeLinesBefore?.Payload, editLinesBefore?.Payload };

        // A single result variable is set by an if/else chain, so only the first failing condition
        // is reported and later steps are skipped.
        string? result = null;
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            // Both switches are saved before navigation, so the view model reads them off when the
            // page loads.
            await SetSettingAsync("pos_free_lines", PosLineOptions.Serialize(false));
            await SetSettingAsync("pos_edit_lines", PosLineOptions.Serialize(false));

            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            navigation.SetFrame(new FrameNavigationTarget(frame));

            navigation.NavigateTo<PosViewModel>();
            // Each branch runs only if the one before it passed; the chain ends with result still
            // null when nothing failed.
            if (frame.Content is not PosPage { } page)
                result = "navigating to PosViewModel did not produce a PosPage";
            else if (!await WaitUntilAsync(() => page.ViewModel != null && page.ViewModel.Products.Count > 0))
                result = "PosViewModel never loaded a product";
            else
            {
                var vm = page.ViewModel!;

                // Both the exposed flags and the command's CanExecute are checked, since the UI
                // could hide an action whose command still runs.
                if (vm.CanAddFreeLine || vm.CanEditLine)
                    result = "the counter offers a line action with both switches off";
                else if (vm.AddFreeLineCommand.CanExecute(null))
                    result = "AddFreeLineCommand can execute with its switch off";
                else
                {
                    // EditLineCommand needs a real cart line to be asked about, so a sellable
                    // product is added through its tile first.
                    var row = vm.Products.FirstOrDefault(p => p.CanSell);
                    if (row == null)
                        result = "no sellable product is loaded";
                    else
                    {
                        var card = await WaitForSellableCardAsync(page, row.Product.Name);
                        if (card?.AddToCartCommand == null)
                            result = "no usable ProductCard was realized";
                        else
                        {
                            // The line is added through the card's own command with its own
                            // parameter.
                            card.AddToCartCommand.Execute(card.CommandParameter);
                            if (vm.Cart.Count != 1)
                                result = $"expected one line in the cart, found {vm.Cart.Count}";
                            else if (vm.EditLineCommand.CanExecute(vm.Cart[0]))
                                result = "EditLineCommand can execute with its switch off";
                        }
                    }
                }
            }
        }
        finally
        {
            // The page is torn down before the settings are restored, so it is no longer mounted
            // when they change.
            navigation.ClearFrame();
            window.Close();
            cartService.Clear();

            // Runs on every path, putting back the stored payload or, where none existed, the
            // serialized true value.
            await SetSettingAsync("pos_free_lines", before[0] ?? PosLineOptions.Serialize(true));
            await SetSettingAsync("pos_edit_lines", before[1] ?? PosLineOptions.Serialize(true));
        }

        return result;

        // Captures settings and orgId from the method and stamps every save with the current UTC
        // time.
        Task SetSettingAsync(string key, string payload) =>
            settings.SaveAsync(new Valdarex.Catalog.Entities.Setting
            {
                OrganizationId = orgId, Group = "app", Name = key, Payload = payload, UpdatedAt = DateTime.UtcNow,
            });
    }

    /// <summary>
    /// Registers the two layout checks by name with the caller's runner, awaiting the first before
    /// starting the second.
    /// </summary>
    private static async Task AddPosLayoutChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("pos.cart-subtotal-never-clipped", () => PosCartSubtotalNotClippedAsync(services));
        await checkAsync("pos.grid-shares-the-row-width-at-any-window-size", () => PosGridFillsTheRowAsync(services));
    }

    /// <summary>
    /// The register is mounted for real, one line written through the real
    /// <see cref="ICartService"/>, and that line's subtotal is checked to lay
    /// out whole inside the cart: not trimmed, and not wider than the space
    /// its own row gives it.
    /// </summary>
    private static async Task<string?> PosCartSubtotalNotClippedAsync(IServiceProvider services)
    {
        // Uses the same setup as the other checks, but mounts through MountPosForTapAsync, which
        // also sizes the window and waits for a laid-out tile.
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());

        var cart = services.GetRequiredService<ICartService>();
        cart.Clear();

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            // The 800x600 window keeps the cart narrow, so a long subtotal is likely to be
            // squeezed.
            var mount = await MountPosForTapAsync(navigation, frame, window, 800, 600);
            if (mount.Failure != null) return mount.Failure;
            var page = mount.Page;

            // The line goes straight into the service's Items; quantity 1 at 1,234,567.89 gives a
            // long subtotal string to lay out.
            cart.Items.Add(new CartItem("Pizza grande con todo", 1m, 1_234_567.89m, "CUP"));

            // The cart repeater is found by name, and its subtotal text is then looked up inside
            // it.
            var cartElement = FindNamedElement(page, "CartRepeater");
            if (cartElement is not Microsoft.UI.Xaml.Controls.ItemsRepeater repeater)
                return "no CartRepeater";
            // The subtotal exists only once the repeater realizes the new line, so the wait
            // requires a TextBlock with nonzero width.
            if (!await WaitUntilAsync(() =>
            {
                var subtotal = FindNamedElement(repeater, "SubtotalText");
                return subtotal is Microsoft.UI.Xaml.Controls.TextBlock && subtotal.ActualWidth > 0;
            }))
                return "the subtotal of the cart line never laid out";

            var text = (Microsoft.UI.Xaml.Controls.TextBlock)FindNamedElement(repeater, "SubtotalText")!;
            // A detached TextBlock with the same text, size and weight, measured with unbounded
            // space, gives the subtotal's natural width.
            var measure = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = text.Text,
                FontSize = text.FontSize,
                FontWeight = text.FontWeight,
            };
            measure.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));

            var failures = new List<string>();
            // Three independent tests are collected so that one report lists every way the
            // subtotal fails.
            if (text.IsTextTrimmed)
                failures.Add("the subtotal text is trimmed");
            // Two DIP of slack absorbs rounding; for example, an actual width of 80 against a
            // natural width of 81.5 passes, but 78 fails.
            if (text.ActualWidth + 2 < measure.DesiredSize.Width)
                failures.Add(
                    $"the subtotal is {text.ActualWidth:0.#} DIP wide, its natural width is {measure.DesiredSize.Width:0.#}");

            // The text's bounds are mapped into the repeater's coordinates, so their right edge
            // can be compared with the repeater's width, with half a DIP of slack.
            var relativeToRepeater = text.TransformToVisual(repeater).TransformBounds(
                new Windows.Foundation.Rect(0, 0, text.ActualWidth, text.ActualHeight));
            if (relativeToRepeater.Right > repeater.ActualWidth + 0.5)
                failures.Add(
                    $"the subtotal ends at {relativeToRepeater.Right:0.#} but the cart row is {repeater.ActualWidth:0.#} wide");

            // Failures are joined with "; " into one message; null means all three tests passed.
            return failures.Count == 0 ? null : string.Join("; ", failures);
        }
        finally
        {
            navigation.ClearFrame();
            window.Close();
            cart.Clear();
        }
    }

    /// <summary>
    /// The register is mounted and resized to three window widths; at each the
    /// catalog's tiles must fill the row, leaving less than 10 DIP empty on the
    /// right, and no tile may be narrower than its 190 DIP minimum.
    /// </summary>
    private static async Task<string?> PosGridFillsTheRowAsync(IServiceProvider services)
    {
        // Same setup as the subtotal check; only the window size and the measurements differ.
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());

        var cart = services.GetRequiredService<ICartService>();
        cart.Clear();

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            // The first mount uses 1092x800, and the loop below resizes the same window to each
            // width in turn.
            var mount = await MountPosForTapAsync(navigation, frame, window, 1092, 800);
            if (mount.Failure != null) return mount.Failure;
            var repeater = mount.Repeater;

            foreach (var width in new[] { 1092, 1400, 1920 })
            {
                // Only the width changes; the fixed 400 ms wait and the UpdateLayout call give
                // layout time to settle before measuring.
                window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, 800));
                await Task.Delay(400);
                repeater.UpdateLayout();

                // Only the first realized tile is measured, and its width is taken as the width of
                // every column.
                var card = FindAllDescendants<Controls.ProductCard>(repeater).FirstOrDefault();
                if (card == null) return $"[{width}] no card realized";

                var cardWidth = card.ActualWidth;
                // The column count is the number of whole tiles that fit; for example, 1080 DIP
                // with 190 DIP tiles gives 5 columns and 130 DIP left empty, which fails. Math.Max
                // keeps at least one column when a tile is wider than the repeater.
                var columns = Math.Max(1, Math.Floor(repeater.ActualWidth / cardWidth));
                var leftEmpty = repeater.ActualWidth - columns * cardWidth;

                // A gap of 10 DIP or more means the tiles did not stretch to share the row.
                if (leftEmpty >= 10)
                    return $"[{width}] the grid is {repeater.ActualWidth:0.#} DIP wide with {columns} columns of {cardWidth:0.#}: {leftEmpty:0.#} DIP are left empty on the right";
                // 189.5 allows half a DIP of rounding under the 190 minimum.
                if (cardWidth < 189.5)
                    return $"[{width}] a tile is {cardWidth:0.#} DIP wide, under its 190 minimum";
            }
            return null;
        }
        finally
        {
            navigation.ClearFrame();
            window.Close();
            cart.Clear();
        }
    }

    /// <summary>
    /// Registers the two shift-state checks by name, awaited one after the other.
    /// </summary>
    private static async Task AddPosNoShiftChecksAsync(
        Func<string, Func<Task<string?>>, Task> checkAsync,
        IServiceProvider services)
    {
        await checkAsync("pos.no-shift-notice-and-disabled-cobrar", () => PosNoShiftAsync(services));
        await checkAsync("pos.cobrar-disabled-state-is-unmistakable", () => PosCobrarStatesAsync(services));
    }

    /// <summary>
    /// No open shift: the notice shows over the catalog, Cobrar is off and
    /// carries a reason, and the open-shift button follows the permission to
    /// open one here. With a shift Cobrar turns back on and the cart is kept.
    /// </summary>
    private static async Task<string?> PosNoShiftAsync(IServiceProvider services)
    {
        // Same setup again, with the session restored and a fresh shell, cart and window.
        RestoreSessionIfNeeded(services);

        using var shellScope = services.CreateScope();
        services.GetRequiredService<IDrawerHost>().SetShell(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());

        var cart = services.GetRequiredService<ICartService>();
        cart.Clear();

        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Microsoft.UI.Xaml.Controls.Frame();
        var window = new Microsoft.UI.Xaml.Window { Content = frame };
        try
        {
            // A large 1600x1000 window leaves room for the notice, the cart and the checkout
            // button at once.
            var mount = await MountPosForTapAsync(navigation, frame, window, 1600, 1000);
            if (mount.Failure != null) return mount.Failure;
            var page = mount.Page!;
            var vm = mount.Vm!;

            // One line in the cart, so the shift coming and going is seen over
            // a cart rather than an empty screen.
            var product = vm.Products.FirstOrDefault(p => p.CanSell);
            if (product == null)
                return "no sellable product in this database";
            // This line is added through the view model's own command, taking the product row as
            // its parameter.
            vm.AddToCartCommand.Execute(product);

            // HasActiveShift is set directly on the view model; the 150 ms pause lets the bindings
            // update the page.
            vm.HasActiveShift = false;
            await Task.Delay(150);

            var failures = new System.Collections.Generic.List<string>();

            var notice = FindNamedElement(page, "NoShiftNotice");
            // A missing notice and a hidden one are reported the same way.
            if (notice == null || notice.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                failures.Add("the no-shift notice is not visible");

            if (FindNamedElement(page, "CheckoutButton") is not Microsoft.UI.Xaml.Controls.Button cobrar)
                failures.Add("no Cobrar button");
            else
            {
                if (cobrar.IsEnabled) failures.Add("Cobrar is enabled with no shift");
                // The tooltip must be a non-empty string; an empty string or a non-string tooltip
                // both count as no reason.
                if (Microsoft.UI.Xaml.Controls.ToolTipService.GetToolTip(cobrar) is not string tip || tip.Length == 0)
                    failures.Add("Cobrar has no reason tooltip");
            }

            var openShift = FindNamedElement(page, "OpenShiftButton");
            // Checked only when the button exists: it must be visible exactly when
            // CanOpenShiftHere is true.
            if (openShift != null
                && (openShift.Visibility == Microsoft.UI.Xaml.Visibility.Visible) != vm.CanOpenShiftHere)
                failures.Add("Abrir turno visibility does not follow the permission");

            // Restoring the shift must re-enable Cobrar and leave the one cart line in place.
            vm.HasActiveShift = true;
            await Task.Delay(150);
            if (vm.CartCount != 1) failures.Add("the cart did not survive");
            if (FindNamedElement(page, "CheckoutButton") is Microsoft.UI.Xaml.Controls.Button cobrarBack
                && !cobrarBack.IsEnabled)
                failures.Add("Cobrar stays off once there is a shift");

            // Returns to the no-shift state, so the screenshot shows the notice.
            vm.HasActiveShift = false;
            await Task.Delay(150);

            // The page is captured in the no-shift state; a failed capture is
            // reported on its own rather than ending the check.
            try
            {
                // Saved to the temp folder under a fixed name, overwriting the previous run's
                // file.
                await SavePngAsync(page, System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "pos-sin-turno-winui.png"));
            }
            catch (Exception ex)
            {
                failures.Add("capture failed: " + ex.Message);
            }

            return failures.Count == 0 ? null : string.Join("; ", failures);
        }
        finally
        {
            // Runs on every path: the frame is emptied, the window closed and the cart line
            // removed.
            navigation.ClearFrame();
            window.Close();
            cart.Clear();
        }
    }
}
