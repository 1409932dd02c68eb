using Microsoft.Extensions.DependencyInjection;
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
/// J9: the title bar's search over the program's container, attached to the shell as the shell
/// window attaches it, with the business's owner signed in.
/// </summary>
[Collection(AccountCollection.Name)]
public class GlobalSearchTests
{
    [Fact]
    public async Task The_search_finds_a_product_by_name_and_a_screen_by_its_title_and_opens_the_product_in_the_catalog()
    {
        using var world = await AccountWorld.StartAsync();
        using var host = HeadlessHost.Build(TestInstance.Root, new HeadlessTerminal(TextReader.Null, TextWriter.Null));
        var services = host.Services;
        var owner = await world.Get<LocalAuthService>()
            .AuthenticateAsync(world.OrganizationId, world.DeviceId, world.OwnerEmail, AccountWorld.Password);
        services.GetRequiredService<ISessionService>().SetSession(owner!.UserId, owner.OrganizationId, owner.DeviceId,
            owner.UserName, owner.UserEmail, owner.PermissionKeys, string.Empty, string.Empty);

        var name = "Café de altura " + Guid.NewGuid().ToString("N")[..6];
        var product = new Product { OrganizationId = world.OrganizationId, Name = name };
        using (var scope = services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IProductRepository>().SaveAsync(product);

        using var shellScope = services.CreateScope();
        var search = shellScope.ServiceProvider.GetRequiredService<GlobalSearchViewModel>();
        search.Attach(shellScope.ServiceProvider.GetRequiredService<ShellViewModel>());
        search.Debounce = TimeSpan.Zero;

        var found = await TypeAsync(search, name[^6..]);
        var row = Assert.Single(found, r => r.Result?.Kind == SearchGroupKind.Products);
        Assert.Equal((product.Id, name), (row.Result!.Id, row.Title));

        // The screen names are the string keys on this machine (the tables are the WinUI shell's).
        var screens = await TypeAsync(search, "catalog");
        Assert.Contains(screens, r => r.Result is { Kind: SearchGroupKind.Screens } s && s.Screen == typeof(ProductCatalogViewModel));

        await TypeAsync(search, name[^6..]);
        await search.OpenAsync(search.Rows.Single(r => r.Result?.Id == product.Id));

        Assert.Equal(nameof(ProductCatalogViewModel), services.GetRequiredService<ConsoleScreens>().CurrentName);
        var handed = services.GetRequiredService<ISearchHandoff>().TakePending(SearchTarget.Catalog);
        Assert.Equal((product.Id, name), (handed!.Id, handed.Text));
    }

    /// <summary>Types <paramref name="text"/> into the box and waits for the palette's rows.</summary>
    private static async Task<IReadOnlyList<SearchRow>> TypeAsync(GlobalSearchViewModel search, string text)
    {
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GlobalSearchViewModel.HasRows) && !search.IsLoading)
                shown.TrySetResult();
        }
        search.PropertyChanged += OnChanged;
        search.Text = text;
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(30));
        search.PropertyChanged -= OnChanged;
        return search.Rows.ToList();
    }
}
