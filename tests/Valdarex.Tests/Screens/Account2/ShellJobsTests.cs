/*
 * Runs the shell's own commands through an OwnerShell, the program's container with the owner
 * signed in, and checks what each leaves behind. That covers the session, cart and start screen
 * after sign-out, the stored profile, the low-stock notice, the exchange rates, the bill counter
 * totals, places, sync status and the update folder. Tests that read console input queue it with
 * Types before the command that consumes it. StockAsync builds a product with one lot and one
 * entry movement, and it is internal static so other tests can reuse it.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.Tests.Screens.Account;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Sync;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.BillCounter;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.Ui.Core.Views.Settings;
using Xunit;

namespace Valdarex.Tests.Screens.Account2;

/// <summary>The shell's own jobs (signing out, the account drawer from the user chip, the low-stock bell, the rates drawer, the bill counter, places and sync up to the licence, the updates tab) over the program's container, the owner signed in.</summary>
[Collection(AccountCollection.Name)]
public class ShellJobsTests
{
    [Fact]
    public async Task Signing_out_asks_about_the_cart_then_empties_it_ends_the_session_and_opens_login()
    {
        using var app = await OwnerShell.StartAsync();
        var shell = app.Get<ShellViewModel>();
        var cart = app.Get<ICartService>();
        // One item in the cart makes sign-out ask whether to discard it.
        cart.Items.Add(new CartItem("Café", 1m, 10m, "CUP"));

        // Answering "n" must leave both the session and the cart as they were.
        app.Types("n");
        await shell.LogoutCommand.ExecuteAsync(null);
        Assert.True(app.Session.IsAuthenticated);
        Assert.Single(cart.Items);

        app.Types("y");
        await shell.LogoutCommand.ExecuteAsync(null);
        Assert.False(app.Session.IsAuthenticated);
        Assert.Empty(cart.Items);
        Assert.Equal(ConsoleStartupScreens.Login, app.Get<ConsoleScreens>().CurrentName);
        // The next start restores nobody, and still knows the business.
        Assert.Null(app.Get<LocalTokenStore>().Load());
        Assert.NotNull(await app.Get<LoginTargetResolver>().ResolveAsync());
    }

    [Fact]
    public async Task The_account_drawer_from_the_user_chip_saves_the_signed_in_users_own_profile()
    {
        using var app = await OwnerShell.StartAsync();
        var title = "Jefa " + Guid.NewGuid().ToString("N")[..6];
        // The account drawer reads these lines as console commands: set a field, run the save,
        // then close.
        app.Types($"set JobTitle {title}", "run SaveProfile", "close");

        await app.Get<ShellViewModel>().OpenAccountCommand.ExecuteAsync(null);

        using var scope = app.Services.CreateScope();
        var stored = await scope.ServiceProvider.GetRequiredService<IUserRepository>().GetByIdAsync(app.Session.UserId);
        // Shown is passed as the failure message, so a mismatch prints what the console displayed.
        Assert.True(title == stored?.JobTitle, app.Shown.ToString());
    }

    [Fact]
    public async Task A_product_that_falls_to_its_minimum_rings_the_bell_and_opening_it_shows_the_catalog_filtered_to_low_stock()
    {
        using var app = await OwnerShell.StartAsync();
        // The shell the sign-in opens, as its window shows and loads it: it lands on the dashboard.
        app.Get<INavigationService>().ShowShell();
        var shell = (ShellViewModel)app.Get<ConsoleScreens>().CurrentViewModel!;
        // RunAsync runs the console screens until it reads the typed quit; the dashboard check
        // follows it.
        app.Types("quit");
        await app.Get<ConsoleScreens>().RunAsync();
        Assert.IsType<Valdarex.Ui.Core.Views.Dashboard.DashboardViewModel>(shell.CurrentViewModel);
        await shell.RefreshNotificationsCommand.ExecuteAsync(null);
        // The low-stock detail may be null or already name other products; the test only needs it
        // to change.
        var before = shell.Notifications.FirstOrDefault(n => n.SourceKey == StockNotificationSource.LowKey)?.Detail;

        // Two units on hand against a minimum of five puts the product under its minimum.
        await StockAsync(app, "Azúcar " + Guid.NewGuid().ToString("N")[..6], minStock: 5m, quantity: 2m);
        await shell.RefreshNotificationsCommand.ExecuteAsync(null);

        var low = Assert.Single(shell.Notifications, n => n.SourceKey == StockNotificationSource.LowKey);
        Assert.NotEqual(before, low.Detail);
        // The bell's count must equal the number of notifications listed.
        Assert.Equal(shell.Notifications.Count, shell.NotificationCount);
        shell.OpenNotificationCommand.Execute(low);
        var catalog = Assert.IsType<Valdarex.Ui.Core.Views.Products.ProductCatalogViewModel>(shell.CurrentViewModel);
        Assert.Same(catalog, app.Get<ConsoleScreens>().CurrentViewModel);
        // Opening the low-stock notice switches the shell to the catalog with its low-stock filter
        // on.
        Assert.True(catalog.ProductsViewModel.OnlyLowStock);
    }

    [Fact]
    public async Task The_rates_drawer_refuses_a_rate_that_is_no_positive_number_and_keeps_a_new_one_the_chip_shows()
    {
        using var app = await OwnerShell.StartAsync();
        // As the dialog service opens it from the rate chip.
        var drawer = ActivatorUtilities.CreateInstance<ExchangeRatesDrawerViewModel>(app.Get<IServiceProvider>());
        await drawer.InitializeAsync();
        var usd = Assert.Single(drawer.Rows);

        // Zero is not a positive rate and is refused with the localized invalid-rate message.
        usd.RateInput = "0";
        await drawer.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal(app.Get<ILocalizationService>().Get("Str_Rates_InvalidRate"), drawer.ErrorMessage);

        // Next(200) yields 0 to 199, so the rate is between 300 and 499, making sure the chip
        // shows the value just saved.
        var rate = 300 + Random.Shared.Next(200);
        usd.RateInput = rate.ToString(CultureInfo.CurrentCulture);
        bool? closed = null;
        drawer.RequestClose += ok => closed = ok;
        await drawer.ConfirmCommand.ExecuteAsync(null);

        Assert.True(closed);
        var shell = app.Get<ShellViewModel>();
        await shell.RefreshRateChipAsync();
        // For example, a rate of 350 must show as "1 USD = 350 CUP".
        Assert.Equal($"1 USD = {rate} CUP", shell.RateChipText);
    }

    [Fact]
    public async Task A_cashier_sees_the_rates_but_confirming_the_drawer_changes_none()
    {
        using var app = await OwnerShell.StartAsync();
        // The new cashier replaces the owner in the session, so the drawer opens read-only.
        await app.SignInNewUserAsync("Cashier");
        var before = await app.Get<IDialogService>().GetRateSummaryAsync();
        var drawer = ActivatorUtilities.CreateInstance<ExchangeRatesDrawerViewModel>(app.Get<IServiceProvider>());
        await drawer.InitializeAsync();
        Assert.True(drawer.IsReadOnly);

        Assert.Single(drawer.Rows).RateInput = "999";
        await drawer.ConfirmCommand.ExecuteAsync(null);

        // The rate summary taken before typing 999 must match the one after confirming.
        Assert.Equal(before, await app.Get<IDialogService>().GetRateSummaryAsync());
    }

    [Fact]
    public async Task The_bill_counter_counts_the_businesss_own_denominations_and_flags_a_row_that_is_no_number()
    {
        using var app = await OwnerShell.StartAsync();
        // Saves the business's own denominations as an organization-scoped setting, which the
        // denominations source then reads back.
        await app.Get<ISettingsRepository>().SaveAsync(new Setting
        {
            OrganizationId = app.OrganizationId,
            Group = BillDenominations.SettingGroup,
            Name = BillDenominations.SettingName,
            Scope = Valdarex.Catalog.Enums.SettingScope.Organization,
            Payload = BillDenominations.Serialize([1000m, 200m]),
        });

        var counter = new BillCounterViewModel(await app.Get<IBillDenominationsSource>().GetAsync());
        // Denominations appear as strings, in the order they were saved.
        Assert.Equal(["1000", "200"], counter.Rows.Select(r => r.Denomination));
        counter.Rows[0].Quantity = "2";
        counter.Rows[1].Quantity = "3";
        counter.AddRowCommand.Execute(null);
        counter.Rows[2].Denomination = "50";
        counter.Rows[2].Quantity = "1";

        // 2 × 1000 + 3 × 200 + 1 × 50 = 2650, and 2 + 3 + 1 = 6 notes.
        Assert.Equal((2650m, 6m), (counter.Total, counter.Notes));
        counter.Rows[2].Denomination = "cincuenta";
        // A row whose denomination is not a number drops out of the total (2650 − 50 = 2600) and
        // sets HasError until the row is removed.
        Assert.Equal((2600m, true), (counter.Total, counter.HasError));
        counter.Rows[2].RemoveCommand.Execute(null);
        Assert.Equal((2600m, false), (counter.Total, counter.HasError));
    }

    [Fact]
    public async Task Without_a_licence_for_more_places_no_store_is_added_and_no_place_filters_what_the_screens_show()
    {
        using var app = await OwnerShell.StartAsync();

        // With no licence for more places, creating a store throws LocationLimitException instead
        // of adding it.
        await Assert.ThrowsAsync<LocationLimitException>(() => app.Get<LocationService>()
            .CreateAsync(app.OrganizationId, "Almacén " + Guid.NewGuid().ToString("N")[..6], LocationKind.Store));

        var viewing = app.Get<ViewingLocation>();
        await viewing.LoadAsync();
        // No picker and no location id mean no place filters what the screens show.
        Assert.False(viewing.ShowPicker);
        Assert.Null(viewing.LocationId);
    }

    [Fact]
    public async Task Sync_now_without_the_multi_device_licence_runs_no_cycle()
    {
        using var app = await OwnerShell.StartAsync();
        var shell = app.Get<ShellViewModel>();
        shell.Initialize();
        var sync = app.Get<SyncBackgroundService>();
        var reported = new List<SyncStatus>();
        sync.StatusChanged += reported.Add;

        await shell.SyncNowCommand.ExecuteAsync(null);

        // No status event, no syncing flag and a null result from SyncNowAsync together show that
        // no cycle ran.
        Assert.Empty(reported);
        Assert.False(shell.IsSyncing);
        Assert.Null(await sync.SyncNowAsync());
    }

    [Fact]
    public async Task The_update_folder_picked_on_the_updates_tab_is_the_one_the_tab_shows_next_time_and_a_build_from_sources_checks_nothing()
    {
        using var app = await OwnerShell.StartAsync();
        var folder = Path.Combine(Path.GetTempPath(), "valdarex-updates-" + Guid.NewGuid().ToString("N")[..6]);
        var updates = app.Get<UpdatesViewModel>();

        // The typed line answers the folder prompt that BrowseCommand opens.
        app.Types(folder);
        await updates.BrowseCommand.ExecuteAsync(null);

        // The tab, read again through Get, must show the picked folder as its source.
        Assert.Equal(folder, app.Get<UpdatesViewModel>().Source);
        Assert.False(updates.CheckCommand.CanExecute(null));
    }

    /// <summary>A product kept in stock with <paramref name="quantity"/> on one lot.</summary>
    internal static async Task<Product> StockAsync(OwnerShell app, string name, decimal minStock, decimal quantity)
    {
        // TracksStock with a MinStock lets the low-stock check take the product into account.
        var product = new Product { OrganizationId = app.OrganizationId, Name = name, TracksStock = true, MinStock = minStock };
        await app.Get<IProductRepository>().SaveAsync(product);
        // The lot's cost is in the organization's base currency; First throws if no currency is
        // marked base.
        var currency = (await app.Get<ICurrencyRepository>().GetAllAsync(app.OrganizationId)).First(c => c.IsBase);
        var lot = new Lot { OrganizationId = app.OrganizationId, ProductId = product.Id, Code = "L-" + name, CostCurrencyId = currency.Id, FinalUnitCost = 1m };
        await app.Get<ILotRepository>().SaveAsync(lot);
        // A single entry movement puts the quantity on the new lot, so ResultingStock equals that
        // same quantity.
        await app.Get<ILotMovementRepository>().AddAsync(new LotMovement
        {
            LotId = lot.Id, Type = LotMovementType.Entry,
            Quantity = quantity, ResultingStock = quantity, UserId = app.Session.UserId,
        });
        return product;
    }
}
