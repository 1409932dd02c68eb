/*
 * Reads and writes the name of the receipt printer for the current register as a device-scoped
 * setting keyed by the organization and device ids from the session. Each call opens its own
 * service scope, takes the settings repository from it and disposes the scope when done, so the
 * instance holds no repository between calls. Saving and reading both pass through Normalize, so a
 * blank choice is stored as empty text and read back as null.
 */
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services.Printing;

/// <summary>
/// Ajuste de qué térmica recibe los tickets de venta. Se guarda en Configuración
/// (<c>printing</c> / <c>ticket_printer</c>) con alcance <c>Device</c>: cada caja
/// imprime en su propia térmica. Guardar vacío la deja sin configurar.
/// </summary>
public sealed class TicketPrinterSetting
{
    public const string Group = "printing";
    public const string Name = "ticket_printer";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionService _session;

    public TicketPrinterSetting(IServiceScopeFactory scopeFactory, ISessionService session)
    {
        _scopeFactory = scopeFactory;
        _session = session;
    }

    /// <summary>
    /// Normaliza la selección: nombre recortado y nulo cuando viene vacía.
    /// </summary>
    public static string? Normalize(string? printerName) =>
        string.IsNullOrWhiteSpace(printerName) ? null : printerName.Trim();

    /// <summary>Térmica configurada para esta caja; null si está sin configurar.</summary>
    public async Task<string?> GetAsync(CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        var setting = await scope.ServiceProvider
            .GetRequiredService<ISettingsRepository>()
            .GetAsync(_session.OrganizationId, Group, Name, SettingScope.Device, _session.DeviceId, ct);
        // A missing setting and an empty payload both give null; a stored " Térmica " comes back
        // as "Térmica".
        return Normalize(setting?.Payload);
    }

    public async Task SaveAsync(string? printerName, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScopeWithSession(_session);
        // The payload is never null: a null or blank name is written as empty text.
        await scope.ServiceProvider.GetRequiredService<ISettingsRepository>().SaveAsync(new Setting
        {
            OrganizationId = _session.OrganizationId,
            Group = Group,
            Name = Name,
            Scope = SettingScope.Device,
            ScopeId = _session.DeviceId,
            Payload = Normalize(printerName) ?? string.Empty,
        }, ct);
    }
}
