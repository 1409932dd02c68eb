/*
 * Drives the purchase-line product detour end to end on the real purchases editor. It opens the
 * add-item drawer and hosts the shell's drawer stack in a window so the drawer views get loaded.
 * It then runs the create-product command three ways: saving, cancelling, and starting from a
 * barcode scan with no result. Each step waits on the count of the shell's DrawerStack, so the
 * order matters: a step starts only after the previous product drawer has closed back to the
 * single item drawer. Any product saved along the way is deleted in the finally block before the
 * fixture is cleaned up.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Purchases;
using Valdarex.WinUI.Controls;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Creating a product from a purchase line: the product drawer stacks on the item drawer with the typed
    /// name, saving selects the new product on the line and keeps the quantity, cancelling leaves the line as
    /// it was, and a scan with no result offers to create the product with the scanned barcode.
    /// </summary>
    private static async Task<string?> CheckPurchaseLineCreatesProductAsync(IServiceProvider services)
    {
        var (fixture, error) = await MountRealPurchasesEditorAsync(services, false);
        // Set only once a product has been saved, so the finally block deletes nothing when the
        // check fails earlier.
        Guid? createdId = null;
        Window? window = null;
        try
        {
            if (error != null)
                return error;

            var shell = fixture.Shell;
            var itemTask = fixture.Editor.OpenAddItemDialogCommand.ExecuteAsync(null);
            // Stops waiting when either a drawer appears or the command finishes without one; the
            // next check tells these two outcomes apart.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || itemTask.IsCompleted, 2))
                return "OpenAddItemDialogCommand neither opened a drawer nor completed within the wait budget";

            if (shell.DrawerStack.Count != 1 || shell.DrawerStack[^1].ViewModel is not PackageItemFormDialogViewModel item)
                return "OpenAddItemDialogCommand did not leave exactly one PackageItemFormDialogViewModel drawer on the stack";

            if (item.AddProductCommand is not IAsyncRelayCommand addProduct)
                return "the line offers no way to create a product although the self-test user holds catalog.manage";

            // A real DrawerHost bound to the shell's stack makes the drawer views load, which the
            // IsLoaded wait before confirming depends on.
            window = new Window
            {
                Content = new DrawerHost { Stack = shell.DrawerStack, IsOpen = true },
            };
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.AppWindow.Resize(new SizeInt32(900, 900));
            window.Activate();

            // A distinctive quantity set before the detour, so the checks after saving and after
            // cancelling can tell whether the line was reset.
            item.Quantity = 7m;
            // The section and the item drawer entry are captured now so CheckProductDrawerOpen can
            // compare them by identity once the product drawer sits on top.
            var activeSection = shell.ActiveSection;
            var itemEntry = shell.DrawerStack[0];
            var name = $"E53 self-test {Guid.NewGuid():N}";
            // The command's task is kept rather than awaited, so the test can drive the product
            // drawer while the command runs; it is awaited only after confirming.
            var createTask = addProduct.ExecuteAsync(name);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2, 2))
                return $"the create option left {shell.DrawerStack.Count} drawer(s) on the stack, expected 2 (item underneath, product on top)";

            // A null return means every check in CheckProductDrawerOpen passed, which includes a
            // non-null product view model, so product can be used below.
            var failure = CheckProductDrawerOpen(shell, itemEntry, activeSection, out var product);
            if (failure != null)
                return failure;

            if (product.Name != name)
                return $"the product drawer opened with the name \"{product.Name}\" instead of the typed \"{name}\"";

            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2 && shell.DrawerStack[^1].View is FrameworkElement { IsLoaded: true }, 2))
                return "the product drawer's view was never laid out";

            // Picks the first unit of measure, or null when the list is empty.
            product.SelectedUnitOfMeasure = product.UnitsOfMeasure.FirstOrDefault();
            await product.ConfirmCommand.ExecuteAsync(null);
            await createTask;
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
                return "saving the product did not close the product drawer";

            // Captured before the name check so the finally block still deletes the saved product
            // if a later check fails.
            createdId = item.SelectedProduct?.Id;
            if (item.SelectedProduct?.Name != name)
                return $"after saving, the line has \"{item.SelectedProduct?.Name}\" selected instead of the new product";

            if (!item.Products.Any(p => p.Product.Id == createdId))
                return "the new product is not in the combo's list";

            if (item.Quantity != 7m)
                return $"the quantity typed before the detour reads {item.Quantity} afterwards, expected 7";

            if (shell.DrawerStack[0] != itemEntry || !itemEntry.IsTop)
                return "the item drawer is not the visible top drawer again after the product drawer closed";

            if (shell.IsNavigationLocked || !shell.NavigateToDashboardCommand.CanExecute(null))
                return "navigation stayed locked after the product drawer closed";

            // Kept as a reference so the check after cancelling can compare the selected product
            // by reference equality.
            var selectedBefore = item.SelectedProduct;
            var cancelledTask = addProduct.ExecuteAsync($"E53 cancelled {Guid.NewGuid():N}");
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2, 2))
                return "the create option did not stack the product drawer a second time";

            // A direct cast: if the top drawer is not a ProductDialogViewModel this throws instead
            // of returning failure text.
            product = (ProductDialogViewModel)shell.DrawerStack[^1].ViewModel;
            product.CancelCommand.Execute(null);
            await cancelledTask;
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
                return "cancelling the product drawer did not close it";

            if (item.SelectedProduct != selectedBefore || item.Quantity != 7m)
                return "cancelling the product drawer changed the line (selected product or quantity)";

            if (shell.IsNavigationLocked)
                return "navigation stayed locked after the product drawer was cancelled";

            // The prefix plus the first 10 hex digits of a new GUID gives a 13-character code that
            // no seeded product carries, so the lookup finds nothing.
            var barcode = "E53" + Guid.NewGuid().ToString("N").Substring(0, 10);
            item.BarcodeInput = barcode;
            await item.LookupBarcodeCommand.ExecuteAsync(null);
            if (!item.CanCreateFromBarcode)
                return "a scan with no result did not offer to create the product";

            var scanTask = item.CreateProductFromBarcodeCommand.ExecuteAsync(null);
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 2, 2))
                return "creating from a scanned code did not stack the product drawer";

            product = (ProductDialogViewModel)shell.DrawerStack[^1].ViewModel;
            if (product.Barcode != barcode)
                return $"the product drawer opened with the barcode \"{product.Barcode}\" instead of the scanned \"{barcode}\"";

            product.CancelCommand.Execute(null);
            await scanTask;
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count == 1, 2))
                return "cancelling the drawer opened from a scan did not close it";

            return null;
        }
        finally
        {
            // The window is closed first; the saved product is then deleted through the fixture's
            // own repository scope, and the fixture is cleaned up last.
            window?.Close();
            if (createdId is Guid id && fixture != null)
                await fixture.RepoScope.ServiceProvider.GetRequiredService<IProductRepository>().DeleteAsync(id, default);
            await CleanUpPurchasesEditorFixtureAsync(fixture);
        }
    }
}
