/*
 * Seeds a product whose stored base price of 1 sits beside an entered foreign amount of 2, plus a
 * lot holding five units, and makes sure a foreign-to-base exchange rate exists. It then navigates
 * an off-screen window's Frame to AvailableProductsViewModel, finds the product's row in the
 * page's DataTableShell, and presses the row's Ajustar precio and Recalcular buttons through UI
 * Automation. The first press must open a drawer on the shell, and the second must change the
 * stored price within about ten seconds. A non-empty ErrorMessage on the view model turns either
 * press into a failure, and the finally block tears down drawers, frame and window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Reports;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <returns>null on success, an explanation otherwise.</returns>
    private static async Task<string?> RunSalePriceRowButtonsAsync(IServiceProvider services)
    {
        // Returns the guard's explanation before anything is written when the database is not an
        // isolated copy.
        var isolation = DatabaseIsAnIsolatedCopy(services);
        if (isolation is not null)
            return isolation;

        // Runs before the session's OrganizationId and UserId are read for the seeded records.
        RestoreSessionIfNeeded(services);

        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        var session = provider.GetRequiredService<ISessionService>();
        var organizationId = session.OrganizationId;

        var currencies = await provider.GetRequiredService<ICurrencyRepository>().GetAllAsync(organizationId, false);
        // The first base currency and the first non-base currency are taken; the price below is
        // entered in the foreign one and stored in the base one.
        var baseCurrency = currencies.FirstOrDefault(c => c.IsBase);
        var foreignCurrency = currencies.FirstOrDefault(c => !c.IsBase);
        if (baseCurrency is null || foreignCurrency is null)
            return "the copy needs a base and a foreign currency";

        var rates = provider.GetRequiredService<IExchangeRateRepository>();
        // A fixed rate is saved only when no current foreign-to-base rate exists; an existing rate
        // is used as it stands.
        if (await rates.GetCurrentAsync(organizationId, foreignCurrency.Id, baseCurrency.Id) is null)
        {
            await rates.SaveAsync(new ExchangeRate
            {
                OrganizationId = organizationId,
                CurrencyId = foreignCurrency.Id,
                BaseCurrencyId = baseCurrency.Id,
                Rate = 777m,
            });
        }

        var products = provider.GetRequiredService<IProductRepository>();
        // The Guid in the name keeps each run's product distinct.
        var product = new Product
        {
            OrganizationId = organizationId,
            Name = $"Sale-price self-test {Guid.NewGuid():N}",
        };
        await products.SaveAsync(product);
        // The single price row stores 1 in the base currency while recording 2 as entered in the
        // foreign currency. Recalcular is judged below by the stored Price moving off 1.
        await products.SavePricesAsync(product.Id,
        [
            new ProductPrice
            {
                ProductId = product.Id,
                CurrencyId = baseCurrency.Id,
                Price = 1m,
                EnteredCurrencyId = foreignCurrency.Id,
                EnteredAmount = 2m,
            },
        ]);

        // The lot is costed in the base currency at rate 1; the Entry movement below gives it five
        // units, matching its ResultingStock of 5.
        var lot = new Lot
        {
            OrganizationId = organizationId,
            ProductId = product.Id,
            Code = $"SP-{Guid.NewGuid():N}",
            CostCurrencyId = baseCurrency.Id,
            AppliedRate = 1m,
        };
        await provider.GetRequiredService<ILotRepository>().SaveAsync(lot);
        await provider.GetRequiredService<ILotMovementRepository>().AddAsync(new LotMovement
        {
            LotId = lot.Id,
            Type = LotMovementType.Entry,
            Quantity = 5m,
            ResultingStock = 5m,
            UserId = session.UserId,
        });

        // Resolved from this method's scope and handed to the drawer host, so the drawer that
        // Ajustar precio opens is looked for in this shell's DrawerStack.
        var shell = provider.GetRequiredService<ShellViewModel>();
        services.GetRequiredService<IDrawerHost>().SetShell(shell);
        var navigation = services.GetRequiredService<WinUiNavigationService>();
        var frame = new Frame();
        // The Frame is the window's whole content, so the page produced by navigation lands in a
        // live tree.
        var window = new Window { Content = frame };
        try
        {
            // The window is off-screen but activated, so the page lays out and its rows realize
            // without appearing on the visible desktop.
            window.AppWindow.Move(new PointInt32(-8000, -8000));
            window.Activate();
            // SetFrame must come before NavigateTo so the page is placed in this frame.
            navigation.SetFrame(new FrameNavigationTarget(frame));
            navigation.NavigateTo<AvailableProductsViewModel>();

            // Checked straight after NavigateTo, so navigation is expected to have set
            // frame.Content by the time the call returns.
            if (frame.Content is not AvailableProductsPage page)
                return "navigating did not produce an AvailableProductsPage";

            // Rows arrive asynchronously; the wait ends once a row for the seeded product is
            // present.
            if (!await WaitUntilAsync(() => page.ViewModel.Rows.Any(r => r.ProductId == product.Id), 2))
                return "the seeded product never showed up in the report (no row to press)";

            var vm = page.ViewModel;
            if (!vm.CanAdjust)
                return "the session cannot adjust prices";

            // The row's position in Rows is used as the repeater index, which relies on Rows and
            // the repeater sharing order.
            var index = vm.Rows.ToList().FindIndex(r => r.ProductId == product.Id);
            var table = FindDescendants<DataTableShell>(page).FirstOrDefault();
            // A missing table short-circuits before the wait; otherwise the row at that index must
            // be realized within two seconds.
            if (table is null || !await WaitUntilAsync(() => table.RowsRepeater.TryGetElement(index) is not null, 2))
                return "the seeded row was not realized";

            var row = table.RowsRepeater.TryGetElement(index);
            var loc = services.GetRequiredService<ILocalizationService>();
            var buttons = FindAllDescendants<Button>(row).ToList();
            // Buttons are matched by content against the same localized strings, so the lookup
            // follows whichever language is active.
            var adjust = buttons.FirstOrDefault(b => Equals(b.Content, loc.Get("Str_Reports_Available_AdjustPrice")));
            var recalculate = buttons.FirstOrDefault(b => Equals(b.Content, loc.Get("Str_Reports_Available_Recalculate")));
            if (adjust is null || recalculate is null)
                return "the row has no Ajustar precio / Recalcular buttons (is the difference shown?)";

            // Both buttons must carry the very AvailableProductRow object as their Tag, checked by
            // reference.
            if (!ReferenceEquals(adjust.Tag, vm.Rows[index]) || !ReferenceEquals(recalculate.Tag, vm.Rows[index]))
                return "the row buttons do not carry their own AvailableProductRow";

            // The Invoke pattern presses the button through its automation peer, running its click
            // handling as a real press would.
            if (FrameworkElementAutomationPeer.CreatePeerForElement(adjust).GetPattern(PatternInterface.Invoke) is not IInvokeProvider adjustInvoker)
                return "Ajustar precio exposes no Invoke pattern";

            adjustInvoker.Invoke();
            // ErrorMessage is appended so a press that opened nothing explains itself.
            if (!await WaitUntilAsync(() => shell.DrawerStack.Count > 0, 2))
                return $"pressing Ajustar precio opened no drawer ({vm.ErrorMessage})";
            // A drawer that opened alongside an error still fails.
            if (vm.ErrorMessage.Length > 0)
                return $"pressing Ajustar precio failed: {vm.ErrorMessage}";

            // Closes the top drawer before the next press.
            shell.CloseDrawerCommand.Execute(null);

            if (FrameworkElementAutomationPeer.CreatePeerForElement(recalculate).GetPattern(PatternInterface.Invoke) is not IInvokeProvider recalculateInvoker)
                return "Recalcular exposes no Invoke pattern";

            recalculateInvoker.Invoke();
            var recalculated = false;
            // Polls at most 40 times with 250 ms between reads, about ten seconds, and stops early
            // once the price has moved or the view model has reported an error.
            for (var attempt = 0; attempt < 40 && !recalculated && vm.ErrorMessage.Length == 0; attempt++)
            {
                await Task.Delay(250);
                // A fresh scope on each attempt reads the prices through a new repository rather
                // than one resolved before the press.
                using var check = services.CreateScope();
                var prices = await check.ServiceProvider.GetRequiredService<IProductRepository>().GetPricesAsync(product.Id);
                // Needs at least one price, and every price different from 1; an empty list counts
                // as not recalculated.
                recalculated = prices.Count > 0 && prices.All(p => p.Price != 1m);
            }

            // When an error was reported, the next check returns it instead, so this message
            // covers only a silent no-change.
            if (!recalculated && vm.ErrorMessage.Length == 0)
                return "pressing Recalcular did not change the stored price";
            if (vm.ErrorMessage.Length > 0)
                return $"pressing Recalcular failed: {vm.ErrorMessage}";

            return null;
        }
        finally
        {
            // Loops until the stack is empty, since a failure can return with a drawer still open.
            while (shell.DrawerStack.Count > 0)
                shell.CloseDrawerCommand.Execute(null);
            // The frame is detached from navigation before its window closes.
            navigation.ClearFrame();
            window.Close();
        }
    }
}
