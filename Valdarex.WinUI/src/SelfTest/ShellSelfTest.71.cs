/*
 * Runs an end-to-end check of the point-of-sale screen inside a hidden window. It adds a sellable
 * product to the cart, runs "save as order", then asks that dialog to add a customer. It then
 * checks that a customer drawer stacks on top of the order drawer in the shell's drawer stack.
 * RunAsync returns null on success or a message describing the first step that failed. The helpers
 * it awaits live in other parts of this partial class.
 */
using System.Runtime.ExceptionServices;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Customers;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The result is read only after the inner finally has closed drawers, cleared the frame and
    /// cart, and closed the window. Cleanup therefore runs whether a check fails or an exception
    /// escapes. Exceptions are not caught here and reach the caller after cleanup.
    /// </summary>
    public static async Task<string?> RunAsync(IServiceProvider services)
    {
        RestoreSessionIfNeeded(services);

        // The shell view model comes from this scope, while the cart, drawer host and navigation
        // service come from the root provider. The outer finally disposes the scope even if
        // resolving or wiring those services throws.
        var scope = services.CreateScope();
        try
        {
            var shellViewModel = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
            // Attaches the drawer host to this test's shell, so the drawers the commands open land
            // in the DrawerStack checked below.
            services.GetRequiredService<IDrawerHost>().SetShell(shellViewModel);

            var cart = services.GetRequiredService<ICartService>();
            // Empties the cart so HasItems can only become true through the add performed below.
            // It is cleared again in cleanup so no test item is left behind.
            cart.Clear();

            var navService = services.GetRequiredService<WinUiNavigationService>();
            var frame = new Frame();
            var window = new Window { Content = frame };

            string? error;
            try
            {
                // Moves the window to a far negative screen position before activating it. The
                // page still gets a live, activated window to load and lay out in.
                window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
                window.Activate();

                navService.SetFrame(new FrameNavigationTarget(frame));
                // Navigation goes through the real service against a Frame wrapper, so the page
                // type check below covers the view-model-to-page mapping as well.
                navService.NavigateTo<PosViewModel>();

                if (frame.Content is not PosPage page)
                {
                    error = "navigating to PosViewModel did not produce a PosPage";
                }
                else if (!await WaitUntilAsync(() => page.ViewModel.HasLoadedProducts))
                {
                    error = "PosViewModel never loaded a product for this check to act on";
                }
                else
                {
                    var viewModel = page.ViewModel;
                    // Picks the first product whose CanSell is true. Unsellable products are
                    // skipped because adding them could not yield a real order.
                    var product = viewModel.Products.FirstOrDefault(p => p.CanSell);
                    if (product is null)
                    {
                        error = "none of the " + viewModel.Products.Count + " loaded product(s) are " +
                                "sellable right now — cannot measure a real \"save as order\" against " +
                                "this database";
                    }
                    else
                    {
                        // Looks the card up by the product's name and waits, since the card is a
                        // realized UI element rather than a view model item. A null card and a
                        // null command are reported together.
                        var card = await WaitForSellableCardAsync(page, product.Product.Name);
                        if (card?.AddToCartCommand is null)
                        {
                            error = "ItemsRepeater never realized a usable ProductCard for the " +
                                    "sellable product, or its AddToCartCommand is null";
                        }
                        else
                        {
                            // Executes the card's command with its own CommandParameter, the same
                            // path a click would take. HasItems is checked immediately afterwards,
                            // so the add is expected to finish synchronously.
                            card.AddToCartCommand.Execute(card.CommandParameter);
                            if (!viewModel.HasItems)
                            {
                                error = "adding the product to the cart did not leave HasItems true";
                            }
                            else if (!viewModel.SaveAsOrderCommand.CanExecute(null))
                            {
                                error = "SaveAsOrderCommand.CanExecute is false with items in the cart — is " +
                                        "the Orders module not licensed, or does this user lack \"sales.create\"?";
                            }
                            else
                            {
                                // The task is held, not awaited, because the command need not
                                // complete while its drawer is open.
                                var saveAsOrderTask = viewModel.SaveAsOrderCommand.ExecuteAsync(null);

                                // Either outcome counts as progress: the task finishing, faulted
                                // or not, or a drawer appearing. The branches below sort out which
                                // one happened.
                                if (!await WaitUntilAsync(() => saveAsOrderTask.IsCompleted || shellViewModel.DrawerStack.Count > 0))
                                {
                                    error = "SaveAsOrderCommand neither opened a drawer nor completed within the wait budget";
                                }
                                else if (saveAsOrderTask.IsFaulted)
                                {
                                    // GetBaseException unwraps the AggregateException on a faulted
                                    // task, so the message names the innermost exception type.
                                    var inner = saveAsOrderTask.Exception!.GetBaseException();
                                    error = "SaveAsOrderCommand threw " + inner.GetType().Name + ": " + inner.Message;
                                }
                                else if (shellViewModel.DrawerStack.Count == 0 ||
                                         shellViewModel.DrawerStack[0].ViewModel is not SaveAsOrderDialogViewModel dialogVm)
                                {
                                    error = "SaveAsOrderCommand did not leave a SaveAsOrderDialogViewModel at the " +
                                            "bottom of ShellViewModel.DrawerStack";
                                }
                                else if (!dialogVm.AddCustomerCommand.CanExecute(null))
                                {
                                    error = "SaveAsOrderDialogViewModel.AddCustomerCommand.CanExecute is false";
                                }
                                else
                                {
                                    var addCustomerTask = dialogVm.AddCustomerCommand.ExecuteAsync(null);

                                    // Same idea as the first wait, but a second drawer (Count > 1)
                                    // is the sign that the customer dialog opened.
                                    if (!await WaitUntilAsync(
                                            () => addCustomerTask.IsCompleted || shellViewModel.DrawerStack.Count > 1))
                                    {
                                        error = "AddCustomerCommand neither opened a second drawer nor completed " +
                                                "within the wait budget";
                                    }
                                    else if (addCustomerTask.IsFaulted)
                                    {
                                        var inner = addCustomerTask.Exception!.GetBaseException();
                                        error = "AddCustomerCommand threw " + inner.GetType().Name + ": " + inner.Message +
                                                " — WinUiDialogService.ShowCustomerDialogAsync is expected to be real " +
                                                "now (E38 tanda 3, Paso 4), not NotYet(); if this is still a " +
                                                "NotSupportedException, the bonus this step was supposed to unblock " +
                                                "did not land";
                                    }
                                    else if (shellViewModel.DrawerStack.Count < 2)
                                    {
                                        error = "AddCustomerCommand ran without throwing, but no second drawer was " +
                                                "pushed onto ShellViewModel.DrawerStack — \"+ Nuevo cliente\" inside " +
                                                "\"Guardar como pedido\" is still not opening anything";
                                    }
                                    else if (shellViewModel.DrawerStack[^1].ViewModel is not CustomerDialogViewModel)
                                    {
                                        error = "the top drawer's ViewModel is not a CustomerDialogViewModel";
                                    }
                                    else if (shellViewModel.DrawerStack[0].ViewModel is not SaveAsOrderDialogViewModel)
                                    {
                                        error = "the bottom drawer is no longer the SaveAsOrderDialogViewModel — " +
                                                "the new customer drawer replaced it instead of stacking on top " +
                                                "(DrawerStackMode.Push)";
                                    }
                                    else
                                    {
                                        error = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Drawers are closed before the frame and window are torn down, so any pending
                // dialog tasks complete while their views still exist.
                await CloseAllDrawersAsync(shellViewModel);
                navService.ClearFrame();
                window.Close();
                cart.Clear();
            }

            return error;
        }
        finally
        {
            scope.Dispose();
        }
    }
}
