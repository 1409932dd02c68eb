/*
 * Loads the organization-level denomination setting for the current session and parses it into a
 * decimal list, returning the built-in defaults whenever it can't.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Views.BillCounter;

/// <summary>
/// Supplies the configured bill denominations (<see cref="BillDenominations"/>). Reads the
/// setting through a new session scope per call; falls back to
/// <see cref="BillDenominations.Default"/> when there's no scope factory, the lookup fails
/// or nothing is configured.
/// </summary>
public sealed class BillDenominationsSource : IBillDenominationsSource
{
    private readonly IServiceScopeFactory? scopes;
    private readonly ISessionService session;

    public BillDenominationsSource(IServiceScopeFactory? scopes, ISessionService session)
    {
        this.scopes = scopes;
        this.session = session;
    }

    public async Task<IReadOnlyList<decimal>> GetAsync()
    {
        // Without a scope factory there is no way to reach the settings repository.
        if (scopes is null)
            return BillDenominations.Default;
        try
        {
            // A fresh scope per call gives the repository its own session-bound services; the
            // using keeps the scope alive across the await and disposes it afterwards.
            using var scope = scopes.CreateScopeWithSession(session);
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            var setting = await settings.GetAsync(
                session.OrganizationId,
                BillDenominations.SettingGroup,
                BillDenominations.SettingName,
                SettingScope.Organization,
                null);
            // A missing setting gives a null payload, which Parse turns into the defaults.
            return BillDenominations.Parse(setting?.Payload);
        }
        catch
        {
            // Settings retrieval failing must never block counting change.
            return BillDenominations.Default;
        }
    }
}
