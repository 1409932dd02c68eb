using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Licensing.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Whether orders are on: the license together with the organization's
/// <c>use_customers</c> and <c>use_orders</c> settings, read by
/// <see cref="RefreshAsync"/>.
/// </summary>
public sealed class OrdersSwitch
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ISessionService _session;
    private readonly IFeatureService _features;

    public OrdersSwitch(IServiceScopeFactory scopes, ISessionService session, IFeatureService features)
    {
        _scopes = scopes;
        _session = session;
        _features = features;
        UseOrders = true;
        UseCustomers = true;
    }

    public bool UseOrders { get; private set; }
    public bool UseCustomers { get; private set; }

    /// <summary>
    /// Whether customers are enabled.
    /// </summary>
    public bool CustomersEnabled => UseCustomers;

    /// <summary>
    /// Raised when <see cref="Set"/> changes either switch.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Whether orders are licensed and both switches are on.
    /// </summary>
    public bool IsActive => Effective(_features.IsEnabled("orders"), UseCustomers, UseOrders);

    /// <summary>
    /// The grant without the license service: license and both switches must all hold.
    /// </summary>
    public static bool Effective(bool licensed, bool useCustomers, bool useOrders) =>
        licensed && useCustomers && useOrders;

    public async Task RefreshAsync()
    {
        // Let a refreshable license pick up changes before the switches are read.
        if (_features is IRefreshableFeatures refreshable)
            await refreshable.RefreshAsync();

        var scope = _scopes.CreateScopeWithSession(_session);
        try
        {
            var repo = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            var customers = await repo.GetAsync(_session.OrganizationId, "app", "use_customers");
            var orders = await repo.GetAsync(_session.OrganizationId, "app", "use_orders");
            Set(PosLineOptions.ParseUseCustomers(customers?.Payload), PosLineOptions.ParseUseOrders(orders?.Payload));
        }
        finally { scope?.Dispose(); }
    }

    /// <summary>
    /// Sets both switches; raises <see cref="Changed"/> when either value changes.
    /// </summary>
    public void Set(bool useCustomers, bool useOrders)
    {
        bool changed = UseOrders != useOrders || UseCustomers != useCustomers;
        UseCustomers = useCustomers;
        UseOrders = useOrders;
        if (changed) Changed?.Invoke();
    }
}
