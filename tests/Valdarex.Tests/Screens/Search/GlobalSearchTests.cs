/*
 * Drives the title bar's search view model against an AccountWorld business and a HeadlessHost
 * built on TestInstance.Root. Signing in sets the host's session from the result of
 * LocalAuthService. Palette attaches the search to the shell from one scope and zeroes its
 * debounce. TypeAsync sets the text and waits for the HasRows change that follows the end of
 * loading. The tests check results grouped by kind, an exact barcode match ranked first, opening a
 * result into the catalog through ISearchHandoff, and an empty search for a cashier. The
 * Collection attribute keeps these tests from running in parallel with others in
 * AccountCollection.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Auth.Constants;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
using Valdarex.Tests.Screens.Account;
using Valdarex.Tests.Startup;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Products;
using Valdarex.Ui.Core.Views.Search;
using Xunit;

namespace Valdarex.Tests.Screens.Search;

/// <summary>
/// The title bar's search over the program's container, attached to the shell as the shell
/// window attaches it, with the business's owner signed in.
/// </summary>
[Collection(AccountCollection.Name)]
public class GlobalSearchTests
{
    [Fact]
    public async Task The_search_finds_a_product_by_name_and_a_screen_by_its_title_and_opens_the_product_in_the_catalog()
    {
        // The world holds the business and its users. The host is the program's container over
        // that same instance, and both are disposed at the end.
        using var world = await AccountWorld.StartAsync();
        using var host = HeadlessHost.Build(TestInstance.Root, new HeadlessTerminal(TextReader.Null, TextWriter.Null));
        var services = host.Services;
        await SignInAsync(world, services, world.OwnerEmail);
        // The product's name ends with six random hex characters, so no other product shares that
        // suffix.
        var product = await AddProductAsync(world, services, barcode: null);

        // One scope for the shell and its search, kept for the whole test as a shell window would
        // keep it.
        using var shellScope = services.CreateScope();
        var search = Palette(shellScope.ServiceProvider);

        // Searches by the random suffix alone, so exactly one product row is expected.
        var found = await TypeAsync(search, product.Name[^6..]);
        var row = Assert.Single(found, r => r.Result?.Kind == SearchGroupKind.Products);
        Assert.Equal((product.Id, product.Name), (row.Result!.Id, row.Title));

        // The screen names are the string keys on this machine (the tables are the WinUI shell's).
        var screens = await TypeAsync(search, "catalog");
        Assert.Contains(screens, r => r.Result is { Kind: SearchGroupKind.Screens } s && s.Screen == typeof(ProductCatalogViewModel));

        // Retypes the suffix so the rows hold the product again, after the screen search replaced
        // them.
        await TypeAsync(search, product.Name[^6..]);
        await search.OpenAsync(search.Rows.Single(r => r.Result?.Id == product.Id));

        // Opening a product navigates the console to the catalog screen.
        Assert.Equal(nameof(ProductCatalogViewModel), services.GetRequiredService<ConsoleScreens>().CurrentName);
        // TakePending returns what the search handed to the catalog: the product's id and its name
        // as the text.
        var handed = services.GetRequiredService<ISearchHandoff>().TakePending(SearchTarget.Catalog);
        Assert.Equal((product.Id, product.Name), (handed!.Id, handed.Text));
    }

    [Fact]
    public async Task One_letter_browses_only_screens_enter_on_an_exact_barcode_opens_that_product_and_a_cashier_gets_no_search()
    {
        using var world = await AccountWorld.StartAsync();
        using var host = HeadlessHost.Build(TestInstance.Root, new HeadlessTerminal(TextReader.Null, TextWriter.Null));
        var services = host.Services;
        await SignInAsync(world, services, world.OwnerEmail);
        // "77" followed by a ten-digit random number gives a twelve-digit barcode that other runs
        // are unlikely to share.
        var barcode = "77" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        var exact = await AddProductAsync(world, services, barcode);
        // Another product whose name holds the same digits and sorts before the exact one.
        var other = await AddProductAsync(world, services, barcode: null, name: "Arroz lote " + barcode);

        using var shellScope = services.CreateScope();
        var search = Palette(shellScope.ServiceProvider);

        // Rows without a Result are left out of the check. Every other row for one letter is a
        // screen.
        var oneLetter = await TypeAsync(search, "c");
        Assert.NotEmpty(oneLetter);
        Assert.All(oneLetter.Where(r => r.Result is not null), r => Assert.Equal(SearchGroupKind.Screens, r.Result!.Kind));

        var byBarcode = (await TypeAsync(search, barcode)).Where(r => r.Result is not null).ToList();
        // The exact barcode match comes first, with ExactMatch set, ahead of the product that only
        // holds the digits in its name, even though that name sorts first.
        Assert.Equal([(exact.Id, true), (other.Id, false)], byBarcode.Select(r => (r.Result!.Id, r.Result.ExactMatch)));
        // Submitting opens the exact match, whose id is then handed to the catalog.
        await search.SubmitAsync();
        var handed = services.GetRequiredService<ISearchHandoff>().TakePending(SearchTarget.Catalog);
        Assert.Equal(exact.Id, handed!.Id);

        // A new cashier signs in on the same search.
        var cashier = await world.SignInNewUserAsync(SystemRoles.Cashier);
        await SignInAsync(world, services, cashier.Email);
        // The cashier's search by a name the owner could find returns no rows, and HasNoResults is
        // set.
        var none = await TypeAsync(search, other.Name);
        Assert.Empty(none);
        Assert.True(search.HasNoResults);
    }

    private static GlobalSearchViewModel Palette(IServiceProvider scope)
    {
        var search = scope.GetRequiredService<GlobalSearchViewModel>();
        // The search is attached to the shell from the same scope. The zero debounce makes each
        // change of Text search at once.
        search.Attach(scope.GetRequiredService<ShellViewModel>());
        search.Debounce = TimeSpan.Zero;
        return search;
    }

    private static async Task SignInAsync(AccountWorld world, IServiceProvider services, string email)
    {
        // Authenticates against the world's business. The user is then set as the host's session
        // with empty tokens.
        var user = await world.Get<LocalAuthService>()
            .AuthenticateAsync(world.OrganizationId, world.DeviceId, email, AccountWorld.Password);
        services.GetRequiredService<ISessionService>().SetSession(user!.UserId, user.OrganizationId, user.DeviceId,
            user.UserName, user.UserEmail, user.PermissionKeys, string.Empty, string.Empty);
    }

    private static async Task<Product> AddProductAsync(AccountWorld world, IServiceProvider services, string? barcode, string? name = null)
    {
        var product = new Product
        {
            OrganizationId = world.OrganizationId,
            Name = name ?? "Café de altura " + Guid.NewGuid().ToString("N")[..6],
            Barcode = barcode,
        };
        // The product is saved through a scope of its own, disposed once the save completes.
        using var scope = services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IProductRepository>().SaveAsync(product);
        return product;
    }

    /// <summary>Types <paramref name="text"/> into the box and waits for the palette's rows.</summary>
    private static async Task<IReadOnlyList<SearchRow>> TypeAsync(GlobalSearchViewModel search, string text)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
        // PropertyChanged handler.
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Completes only on a HasRows change made while not loading, that is, once the results
            // have landed.
            if (e.PropertyName == nameof(GlobalSearchViewModel.HasRows) && !search.IsLoading)
                shown.TrySetResult();
        }
        search.PropertyChanged += OnChanged;
        search.Text = text;
        // WaitAsync throws TimeoutException if no results arrive within 30 seconds.
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The handler is removed so later typing cannot reach this completed source.
        search.PropertyChanged -= OnChanged;
        // ToList takes a snapshot, so later searches do not change the rows returned.
        return search.Rows.ToList();
    }
}
