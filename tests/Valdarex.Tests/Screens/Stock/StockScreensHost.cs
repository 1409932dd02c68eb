using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.HeadlessShell;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Screens.Stock;

/// <summary>
/// The program's container as the start builds it (ScratchInstance: CoreServices.AddValdarexCore
/// and the stand-in shell's services) over a database and instance files of this host's own, with
/// the stand-in shell's console dialogs reading the lines a test types and FormDialogs filling the
/// forms. The business comes from LocalInstallService as the install wizard creates it, and its
/// administrator is signed in as the wizard signs them in; the licence stays as it is: none.
/// </summary>
public sealed class StockScreensHost : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-stock-{Guid.NewGuid():N}");
    private readonly StringWriter _typed = new();
    private StringReader _input = new(string.Empty);

    public ServiceProvider Services { get; }
    public IServiceScope Scope { get; private set; } = null!;
    public StringWriter Shown { get; } = new();

    public StockScreensHost()
    {
        Directory.CreateDirectory(_dir);
        var svc = ScratchInstance.Compose(_dir, new HeadlessTerminal(new DeferredReader(() => _input), Shown));
        // The WinUI dialog service's forms, filled as the test's user fills them.
        svc.AddSingleton(FormDialogs.Over);
        Services = svc.BuildServiceProvider();
    }

    /// <summary>Migrates the file, creates the business as the install wizard does and signs its administrator in.</summary>
    public async Task<Guid> InstallAsync()
    {
        await DatabaseBootstrapper.MigrateAsync(Services);
        Scope = Services.CreateScope();
        var stored = await Scope.ServiceProvider.GetRequiredService<LocalInstallService>()
            .ProvisionLocalAsync("Bodega Sol", "Ana", "ana@example.com", "secreto-123");
        Services.GetRequiredService<ISessionService>().SetSession(
            stored.UserId, stored.OrganizationId, stored.DeviceId, stored.UserName, stored.UserEmail,
            stored.PermissionKeys, stored.AccessToken, stored.RefreshToken);
        return stored.OrganizationId;
    }

    /// <summary>Buys <paramref name="quantity"/> units of a new product into <paramref name="locationId"/> through the purchasing service.</summary>
    public async Task<Product> BuyAsync(Guid org, string name, decimal quantity, Guid locationId)
    {
        var currency = (await Get<ICurrencyRepository>().GetAllAsync(org)).First(c => c.IsBase);
        var unit = new UnitOfMeasure { OrganizationId = org, Name = "Unidad " + name, Abbreviation = "u" };
        await Get<IUnitOfMeasureRepository>().SaveAsync(unit);
        var product = new Product { OrganizationId = org, Name = name, UnitOfMeasureId = unit.Id, TracksStock = true };
        await Get<IProductRepository>().SaveAsync(product);
        var packages = Get<IPackageService>();
        var package = await packages.CreateAsync(new Package
        {
            OrganizationId = org, Name = "Compra " + name, PurchaseDate = DateOnly.FromDateTime(DateTime.Today), LocationId = locationId,
        });
        await packages.AddItemAsync(package.Id, new PackageItem
        {
            PackageId = package.Id, ProductId = product.Id, Quantity = quantity, PurchaseCost = 1m,
            PurchaseCurrencyId = currency.Id, AppliedRate = 1m,
        });
        await packages.ConfirmAsync(package.Id, Services.GetRequiredService<ISessionService>().UserId);
        return product;
    }

    /// <summary>A screen as the container would build it.</summary>
    public T Screen<T>() => ActivatorUtilities.CreateInstance<T>(Scope.ServiceProvider);

    public T Get<T>() where T : notnull => Scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>What the user does on the next form of type <typeparamref name="T"/> a screen opens.</summary>
    public void Fills<T>(Action<T> fill) => FormDialogs.Fill(Services.GetRequiredService<IDialogService>(), fill);

    /// <summary>The lines the user types next.</summary>
    public void Types(params string[] lines) => _input = new StringReader(string.Join('\n', lines) + "\n");

    public void Dispose()
    {
        Scope?.Dispose();
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private sealed class DeferredReader(Func<TextReader> current) : TextReader
    {
        public override string? ReadLine() => current().ReadLine();
    }
}
