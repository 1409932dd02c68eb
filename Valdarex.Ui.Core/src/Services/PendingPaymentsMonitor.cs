/*
 * Recounts pending payment confirmations on demand and publishes the number through Count and
 * CountChanged. Each refresh opens its own scope to reach the sale repository and loads the
 * organization's sales with pending payments. For accounts limited to a register shift, it keeps
 * only the sales the open shift touches. The count is of payments flagged IsPendingConfirmation
 * across those sales, not of the sales themselves.
 */
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

using Microsoft.Extensions.DependencyInjection;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Views.Reports;

/// <summary>
/// Counts sales with payments still awaiting confirmation, for the shell.
/// </summary>
public sealed class PendingPaymentsMonitor : IPendingPaymentsMonitor
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ISessionService session;

    /// <param name="scopeFactory">Opens the scope the repository lives in.</param>
    public PendingPaymentsMonitor(IServiceScopeFactory scopeFactory, ISessionService session)
    {
        this.scopeFactory = scopeFactory;
        this.session = session;
    }

    /// <summary>Current number of sales with unconfirmed payments.</summary>
    public int Count { get; private set; }

    /// <summary>Raised on every refresh, with the new count.</summary>
    public event Action<int>? CountChanged;

    /// <summary>
    /// Re-reads pending payments and, when the running account is register-bound
    /// (<see cref="SalesScope.SeesOnlyRegisterShift"/>), counts them only for the
    /// period currently open — the same scope the register report and the
    /// cashier's own sales list use, line for line.
    /// </summary>
    /// <remarks>
    /// Unscoped, the bell reported the whole company's pending payments to a
    /// register account that could then never reach any of them: a notification
    /// with no way to act on it, and one that read as "the system is broken" to
    /// the people using it. Owners and back-office users keep the
    /// organization-wide count, which is what they are acting from.
    /// </remarks>
    public async Task RefreshAsync()
    {
        // Signed out, the count is published as zero without opening a scope, so subscribers clear
        // their badge.
        if (!session.IsAuthenticated)
        {
            Publish(0);
            return;
        }

        using var scope = scopeFactory.CreateScopeWithSession(session);
        var repository = scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.ISaleRepository>();
        var pending = await repository.GetPendingPaymentAsync(session.OrganizationId);

        if (SalesScope.SeesOnlyRegisterShift(session))
        {
            var shifts = scope.ServiceProvider.GetRequiredService<Valdarex.POS.Abstractions.ICurrentRegister>();
            var shift = await shifts.GetOpenShiftAsync(session.OrganizationId);
            // With no open shift, a register-bound account sees nothing pending at all rather than
            // falling back to the organization-wide list.
            pending = shift is null
                ? []
                : [.. pending.Where(s => RegisterShiftSales.Touches(s, shift.Id))];
        }

        // Example: one sale with two pending payments and another with one pending payment publish
        // 3.
        Publish(pending.Sum(s => s.Payments.Count(p => p.IsPendingConfirmation)));
    }

    private void Publish(int count)
    {
        Count = count;
        // Raised on every publish, even when the count is unchanged.
        CountChanged?.Invoke(count);
    }
}
