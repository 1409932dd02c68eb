using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>Compone los orígenes en una lista única. Un origen que falla no debe tumbar la
/// campana: se omite (log) y el resto se publica.</summary>
public sealed class NotificationCenter : INotificationCenter
{
    private readonly IEnumerable<INotificationSource> _sources;
    private readonly ISessionService _session;
    private readonly ILogger<NotificationCenter> _logger;

    public NotificationCenter(
        IEnumerable<INotificationSource> sources,
        ISessionService session,
        ILogger<NotificationCenter> logger)
    {
        _sources = sources;
        _session = session;
        _logger = logger;
        Items = System.Array.Empty<NotificationItem>();
    }

    public IReadOnlyList<NotificationItem> Items { get; private set; }
    public int Count => Items.Count;
    public event Action? Changed;

    public async Task RefreshAsync()
    {
        // Sin sesión no hay usuario destinatario: la campana queda muda.
        if (!_session.IsAuthenticated)
        {
            Publish([]);
            return;
        }

        // Mismo criterio que NavigationCatalog/ShellCommandCatalog: lo que el usuario no puede
        // leer no aparece — ni en gris, ni en el recuento.
        var visibles = _sources.Where(s => s.RequiredPermission is null || _session.Can(s.RequiredPermission));
        var results = new List<IReadOnlyList<NotificationItem>>();
        foreach (var source in visibles)
        {
            results.Add(await SafeGetAsync(source));
        }

        // Críticos primero: es lo que el operador debe ver aunque la lista sea larga.
        Publish([.. results.SelectMany(r => r).OrderByDescending(i => i.Severity).ThenBy(i => i.Title)]);
    }

    private async Task<IReadOnlyList<NotificationItem>> SafeGetAsync(INotificationSource source)
    {
        try
        {
            return await source.GetAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Notification source {Source} failed", source.GetType().Name);
            return System.Array.Empty<NotificationItem>();
        }
    }

    private void Publish(IReadOnlyList<NotificationItem> items)
    {
        Items = items;
        Changed?.Invoke();
    }
}
