using Valdarex.Inventory.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Describe un traslado ya planteado por otra pantalla: el producto y las sucursales
/// de origen y destino. La pantalla de traslados lo toma al abrir.
/// </summary>
public sealed record TransferRequest(
    Guid? ProductId = null,
    Guid? FromLocationId = null,
    Guid? ToLocationId = null);

/// <summary>
/// Abre la pantalla de traslados, opcionalmente con una sugerencia pendiente, y
/// avisa cuando cambia si hay más de una sucursal activa.
/// </summary>
public sealed class TransferLauncher : ITransferLauncher
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ISessionService _session;
    private TransferRequest? _pending;

    public TransferLauncher(IServiceScopeFactory scopes, ISessionService session)
    {
        _scopes = scopes;
        _session = session;
    }

    public Action? Handler { get; set; }
    public bool HasSeveralLocations { get; private set; }

    public event Action? Changed;

    public async Task RefreshAsync()
    {
        using var scope = _scopes.CreateScopeWithSession(_session);
        var repo = scope.ServiceProvider.GetRequiredService<ILocationRepository>();
        var several = (await repo.GetAllAsync(_session.OrganizationId)).Count(l => l.Active) > 1;
        if (several == HasSeveralLocations) return;
        HasSeveralLocations = several;
        Changed?.Invoke();
    }

    public void Open(TransferRequest? request = null)
    {
        _pending = request;
        Handler?.Invoke();
    }

    public TransferRequest? TakePending()
    {
        var pending = _pending;
        _pending = null;
        return pending;
    }
}
