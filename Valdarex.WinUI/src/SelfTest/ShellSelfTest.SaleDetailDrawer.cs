/*
 * Seeds one sale through the sale service with a settled cash line and a pending transfer line,
 * then calls IDialogService.ShowSaleDetailAsync and inspects the drawer it pushes onto the shell's
 * DrawerStack. A second call for the same sale must finish the first task and leave a different
 * entry on top. That replacing ReceiptDialogView is then hosted in an off-screen window so its
 * payment rows can be read as real buttons. Each check returns a message on failure and null on
 * success, and the finally block closes the drawer and the window and cancels the self-test sales
 * whatever the outcome.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.POS.Enums;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The shared sale detail: rings a sale with one settled and one pending
    /// payment, opens its detail drawer, checks that a second request replaces the
    /// open drawer, and proves that only the pending line offers a Confirmar button
    /// bound to the real ConfirmPaymentCommand with its own payment line.
    /// </summary>
    public static async Task<string?> VerifyCatalogPricingDrawersAsync(IServiceProvider services)
    {
        // Called before the session's OrganizationId and UserId are read for the seeded sale.
        RestoreSessionIfNeeded(services);
        // Cutoff for the cleanup in the finally block, set one second before now: a start at
        // 10:00:05 gives 10:00:04, so the sale seeded below falls after it.
        var selfTestStarted = DateTime.UtcNow.AddSeconds(-1);
        var session = services.GetRequiredService<ISessionService>();

        // This scope lives for the whole method, so the shell the checks read stays the one the
        // drawer host is handed.
        using var scope = services.CreateScope();
        var shell = scope.ServiceProvider.GetRequiredService<ShellViewModel>();
        // Points the drawer host at this shell, because every check below looks for the detail
        // drawer in shell.DrawerStack.
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var dialogs = services.GetRequiredService<IDialogService>();

        // Both sit outside the try so the finally block can close the window and wait on whichever
        // detail task is latest.
        Window? surface = null;
        Task? detailTask = null;
        try
        {
            Guid saleId;
            // The sale is written in its own short-lived scope, which is disposed before the
            // dialog opens; only its Id leaves the block.
            using (var seedScope = services.CreateScope())
            {
                var provider = seedScope.ServiceProvider;

                var currency = await provider.GetRequiredService<ICurrencyRepository>()
                    .GetBaseAsync(session.OrganizationId);
                // Each missing prerequisite returns a message instead of throwing, so a database
                // without a base currency or an open shift reports why the test could not run.
                if (currency == null)
                    return "the real database has no base currency";

                var shift = await provider.GetRequiredService<ICurrentRegister>()
                    .GetOpenShiftAsync(session.OrganizationId);
                if (shift == null)
                    return "the real database has no open shift to record a sale in";

                // May be empty, in which case the pending transfer line carries no
                // PaymentAccountId.
                var accounts = await provider.GetRequiredService<IPaymentAccountRepository>()
                    .GetAllAsync(session.OrganizationId);

                // The amounts line up: one item of 2 gives Total 2, covered by two payments of 1.
                // The cash line has ConfirmedAt set and is the settled one; the transfer line has
                // ConfirmedAt null and is the single pending line the later checks expect.
                var sale = new Sale
                {
                    OrganizationId = session.OrganizationId,
                    RegisteredInShiftId = shift.Id,
                    CreatedByUserId = session.UserId,
                    CurrencyId = currency.Id,
                    AppliedExchangeRate = 1,
                    IdempotencyKey = Guid.NewGuid().ToString(),
                    Total = 2m,
                    Items = new List<SaleItem>
                    {
                        new() { Description = "E38 self-test detail", Quantity = 1m, UnitPrice = 2m, Subtotal = 2m }
                    },
                    Payments = new List<SalePayment>
                    {
                        new() { OrganizationId = session.OrganizationId, ShiftId = shift.Id, Method = PaymentMethod.Cash, Amount = 1m,
                                CurrencyId = currency.Id, AppliedRate = 1m, ConfirmedAt = DateTime.UtcNow },
                        new() { OrganizationId = session.OrganizationId, ShiftId = shift.Id, Method = PaymentMethod.Transfer, Amount = 1m,
                                CurrencyId = currency.Id, AppliedRate = 1m, ConfirmedAt = null,
                                PaymentAccountId = accounts.Count > 0 ? accounts[0].Id : null }
                    }
                };

                await provider.GetRequiredService<ISaleService>().CreateAsync(sale);
                // Read after CreateAsync returns; both dialog calls below use this Id.
                saleId = sale.Id;
            }

            // Not awaited, because the task keeps running while its drawer is open; it is polled
            // instead.
            detailTask = dialogs.ShowSaleDetailAsync(saleId, null);
            // Either outcome ends the wait, so a call that fails fast is reported from its
            // exception rather than as a two-second timeout.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0 || detailTask.IsCompleted, 2))
                return "ShowSaleDetailAsync neither opened a drawer nor completed";
            // GetBaseException unwraps the task's AggregateException so the message names the
            // inner exception.
            if (detailTask.IsFaulted)
                return $"ShowSaleDetailAsync threw {detailTask.Exception!.GetBaseException().GetType().Name}: {detailTask.Exception.GetBaseException().Message}";
            if (shell.DrawerStack.Count == 0)
                return "ShowSaleDetailAsync completed but the DrawerStack stayed empty";

            // The last entry of DrawerStack is the drawer on top.
            var entry = shell.DrawerStack[shell.DrawerStack.Count - 1];
            if (entry.ViewModel is not ReceiptDialogViewModel detail)
                return "the top drawer is not a ReceiptDialogViewModel";
            if (entry.View is not ReceiptDialogView view)
                return "the sale-detail drawer's view is not a ReceiptDialogView";

            // Two lines with exactly one pending is what the seed wrote; any other count means the
            // detail read the sale differently.
            if (detail.Payments.Count != 2 || detail.Payments.Count(p => p.IsPending) != 1)
                return $"expected two payments with exactly one pending, found {detail.Payments.Count} with {detail.Payments.Count(p => p.IsPending)} pending";
            if (detail.ConfirmPaymentHandler == null)
                return "the detail's ConfirmPaymentHandler is not wired";

            // A second request for the same sale must replace the open drawer.
            var first = detailTask;
            // Reassigned so the finally block waits on the newest task rather than the replaced
            // one.
            detailTask = dialogs.ShowSaleDetailAsync(saleId, null);
            // The first task must have completed and the top entry must be a different object from
            // entry, so the old drawer was closed rather than merely covered.
            if (!await WaitUntilAsync(() => first.IsCompleted
                    && shell.DrawerStack.Count > 0
                    && shell.DrawerStack[shell.DrawerStack.Count - 1] != entry, 2))
                return $"a second ShowSaleDetailAsync did not replace the open one (DrawerStack.Count={shell.DrawerStack.Count}, firstCompleted={first.IsCompleted})";

            entry = shell.DrawerStack[shell.DrawerStack.Count - 1];
            if (entry.ViewModel is not ReceiptDialogViewModel replacing)
                return "the replacing drawer is not a ReceiptDialogViewModel";
            if (entry.View is not ReceiptDialogView replacingView)
                return "the replacing drawer's view is not a ReceiptDialogView";
            // Everything after this checks the replacing drawer, not the one that was just closed.
            detail = replacing;
            view = replacingView;

            // Host the view off-screen so the repeater realizes its rows.
            surface = new Window { Content = view };
            surface.AppWindow.Move(new PointInt32(-8000, -8000));
            // Activation gives the window a live visual tree; until the view is laid out, the
            // repeater has no elements for TryGetElement to return.
            surface.Activate();

            var repeater = view.FindName("PaymentsRepeater") as ItemsRepeater;
            if (repeater == null)
                return "ReceiptDialogView has no PaymentsRepeater";
            // Waits for both rows, since TryGetElement returns null for an index that is not yet
            // realized.
            if (!await WaitUntilAsync(() => repeater.TryGetElement(0) != null && repeater.TryGetElement(1) != null, 2))
                return "the payments repeater never realized both rows";

            // Payment i maps to repeater element i, so each button is judged against its own
            // payment line.
            for (var i = 0; i < detail.Payments.Count; i++)
            {
                // Each row must be a StackPanel with exactly one Button child: the cast throws for
                // any other element type, and Single throws if there are no buttons or several.
                var button = ((StackPanel)repeater.TryGetElement(i)).Children.OfType<Button>().Single();
                if (detail.Payments[i].IsPending)
                {
                    if (button.Visibility != Visibility.Visible)
                        return "the pending line's Confirmar button is not visible";
                    // Reference equality proves the button holds the view model's own command
                    // instance, not merely one that behaves alike.
                    if (!ReferenceEquals(button.Command, detail.ConfirmPaymentCommand))
                        return "the pending line's Confirmar button does not carry the real ConfirmPaymentCommand";
                    if (!ReferenceEquals(button.CommandParameter, detail.Payments[i]))
                        return "the pending line's Confirmar button does not pass its own payment line";
                }
                else if (button.Visibility != Visibility.Collapsed)
                {
                    // Settled lines are checked only for visibility; their Command and
                    // CommandParameter are not inspected.
                    return "a settled line offers a Confirmar button";
                }
            }

            // Null signals that every check passed.
            return null;
        }
        finally
        {
            // Closes the top drawer once if one is open, which lets the latest detail task
            // complete.
            if (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            // The wait's result is ignored, so a task still running after two seconds is left as
            // it is.
            if (detailTask != null)
                await WaitUntilAsync(() => detailTask.IsCompleted, 2);
            // Null when the test ended before the view was hosted.
            surface?.Close();

            // Runs on every path, success or failure, and reaches the sale seeded above through
            // the selfTestStarted cutoff.
            await CancelSelfTestSalesSinceAsync(services, selfTestStarted);
        }
    }
}
