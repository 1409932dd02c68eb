using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Audit.Abstractions;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.HeadlessShell;
using Valdarex.Inventory.Abstractions;
using Valdarex.POS;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Services;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Data;
using Valdarex.Ui.Core.Infrastructure.Data.Repositories;
using Valdarex.Ui.Core.Infrastructure.Services;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Tests.Screens.Sales;

/// <summary>
/// The sales screens' services registered as CoreServices.AddValdarexCore registers them (the
/// context on a new SQLite file, the repositories, the audited POS services), with the stand-in
/// shell's localization, and a business created through LocalInstallService as the install wizard
/// creates it, signed in as its administrator.
/// </summary>
internal sealed class SalesHost : IAsyncDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"valdarex-sales-{Guid.NewGuid():N}");
    private ServiceProvider _services = null!;
    private IServiceScope _scope = null!;

    public IServiceProvider Services => _scope.ServiceProvider;
    public ISessionService Session => Services.GetRequiredService<ISessionService>();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<SalesHost> StartAsync()
    {
        var host = new SalesHost();
        Directory.CreateDirectory(host._dir);
        var svc = new ServiceCollection();
        svc.AddLogging();
        svc.AddSingleton<SessionService>();
        svc.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        svc.AddSingleton<ILocalizationService, KeyLocalizationService>();
        svc.AddDbContext<ValdarexDbContext>(
            opts => SqliteOptions.UseValdarexSqlite(opts, $"Data Source={Path.Combine(host._dir, "valdarex.db")}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);
        svc.AddSingleton(new LocalTokenStore(Path.Combine(host._dir, "session.dat")));
        svc.AddSingleton(new DeviceConfigService(Path.Combine(host._dir, "device.json")));
        svc.AddScoped<IPasswordHasher, BcryptPasswordHasher>();
        svc.AddScoped<LocalInstallService>();
        svc.AddScoped<IAuditLogger, AuditLogger>();
        svc.AddScoped<IAuditLogRepository, AuditLogRepository>();
        svc.AddScoped<ICustomerRepository, CustomerRepository>();
        svc.AddScoped<IProductRepository, ProductRepository>();
        svc.AddScoped<ICurrencyRepository, CurrencyRepository>();
        svc.AddScoped<IExchangeRateRepository, ExchangeRateRepository>();
        svc.AddScoped<ISettingsRepository, SettingsRepository>();
        svc.AddScoped<ILotRepository, LotRepository>();
        svc.AddScoped<ILotMovementRepository, LotMovementRepository>();
        svc.AddScoped<ILocationRepository, LocationRepository>();
        svc.AddScoped<ISaleRepository, SaleRepository>();
        svc.AddScoped<IShiftRepository, ShiftRepository>();
        svc.AddScoped<ICashRegisterRepository, CashRegisterRepository>();
        svc.AddScoped<IExpenseRepository, ExpenseRepository>();
        svc.AddScoped<ICashWithdrawalRepository, CashWithdrawalRepository>();
        svc.AddScoped<ICancellationRepository, CancellationRepository>();
        svc.AddScoped<IPaymentAccountRepository, PaymentAccountRepository>();
        svc.AddScoped<IDeviceContext, SessionDeviceContext>();
        svc.AddScoped<SaleService>();
        svc.AddScoped<ISaleService, AuditingSaleService>();
        svc.AddScoped<ShiftService>();
        svc.AddScoped<IShiftService, AuditingShiftService>();
        svc.AddScoped<CashWithdrawalService>();
        svc.AddScoped<ICashWithdrawalService, AuditingCashWithdrawalService>();
        host._services = svc.BuildServiceProvider();

        await DatabaseBootstrapper.MigrateAsync(host._services);
        host._scope = host._services.CreateScope();
        var stored = await host.Get<LocalInstallService>().ProvisionLocalAsync("Bodega La Esquina", "Ana", "ana@esquina.test", "secreto1");
        host.Session.SetSession(stored.UserId, stored.OrganizationId, stored.DeviceId, stored.UserName, stored.UserEmail,
            stored.PermissionKeys, stored.AccessToken, stored.RefreshToken);
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        _scope.Dispose();
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
