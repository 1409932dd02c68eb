/*
 * Loads and saves per-device drawer widths as settings rows in the "ui" group, each named with the
 * drawer_width: prefix followed by a key. Each call opens its own service scope to resolve the
 * settings repository, and all rows are tied to the session's organization and device. Loading
 * keeps only positive numbers parsed with the invariant culture, while saving writes the width
 * with at most two decimals, or an empty payload to forget it.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Remembers each drawer size's width between runs via settings rows (<c>ui/drawer_width:*</c>).
/// </summary>
public sealed class DrawerWidthStore
{
    private readonly IServiceScopeFactory scopes;
    private readonly ISessionService session;

    public const string Group = "ui";
    private const string Prefix = "drawer_width:";

    public DrawerWidthStore(IServiceScopeFactory scopes, ISessionService session)
    {
        this.scopes = scopes;
        this.session = session;
    }

    /// <summary>Key → width (device scope).</summary>
    public async Task<IReadOnlyDictionary<string, double>> LoadAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        var rows = await repo.GetByGroupAsync(session.OrganizationId, Group, ct);
        var result = new Dictionary<string, double>();
        foreach (var row in rows)
        {
            // Rows from the group query that belong to another scope or another device are
            // skipped.
            if (row.Scope != SettingScope.Device || row.ScopeId != session.DeviceId) continue;
            if (!row.Name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            // Unparseable, zero or negative payloads are left out, including the empty payload
            // SaveAsync writes for null. For example, a row named drawer_width:wide with payload
            // "320.5" becomes key wide → 320.5, and a later duplicate name overwrites the earlier
            // one.
            if (double.TryParse(row.Payload, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var width)
                && width > 0)
                result[row.Name[Prefix.Length..]] = width;
        }
        return result;
    }

    /// <summary>Persists one size's width (device scope); <c>null</c> forgets it.</summary>
    public async Task SaveAsync(string key, double? width, CancellationToken ct = default)
    {
        using var scope = scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
        await repo.SaveAsync(new Setting
        {
            OrganizationId = session.OrganizationId,
            Group = Group,
            Name = Prefix + key,
            Scope = SettingScope.Device,
            ScopeId = session.DeviceId,
            Payload = width?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                      ?? string.Empty
        }, ct);
    }
}
