/*
 * Counts the payments still awaiting confirmation across the organization's pending-payment sales
 * and publishes the total through Count and CountChanged. RefreshAsync reads the sales from a
 * repository resolved in a new scope that carries the session. It narrows them to the user's own
 * sales when the session sees only those, and it disposes the scope even if the read throws.
 */
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Counts the payments awaiting confirmation on the organization's pending sales
/// and publishes the count.
/// </summary>
public sealed class PendingPaymentsMonitor : IPendingPaymentsMonitor
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;

    public PendingPaymentsMonitor(IServiceScopeFactory scopeFactory, ISessionService session)
    {
        _scopeFactory = scopeFactory;
        _session = session;
    }

    public int Count { get; private set; }

    public event Action<int>? CountChanged;

    public async Task RefreshAsync()
    {
        // Without an authenticated session the count is reset to zero and still published, so
        // listeners see the reset.
        if (!_session.IsAuthenticated)
        {
            Publish(0);
            return;
        }

        var scope = _scopeFactory.CreateScopeWithSession(_session);
        try
        {
            var sales = await scope.ServiceProvider.GetRequiredService<ISaleRepository>()
                .GetPendingPaymentAsync(_session.OrganizationId);
            // A user limited to their own sales only counts their own pending payments.
            if (SalesScope.SeesOwnSalesOnly(_session))
            {
                sales = [.. sales.Where(s => s.CreatedByUserId == _session.UserId)];
            }
            // Payments are counted, not sales: two sales with one and two pending payments publish
            // 3.
            Publish(sales.Sum(s => s.Payments.Count(p => p.IsPendingConfirmation)));
        }
        finally
        {
            scope?.Dispose();
        }
    }

    private void Publish(int count)
    {
        Count = count;
        CountChanged?.Invoke(count);
    }
}
