namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>Ítem de la campana: mensaje localizable, severidad y ruta del origen que lo produjo.</summary>
public record NotificationItem(string SourceKey, string Title, string Detail, NotificationSeverity Severity, string Glyph);

/// <summary>Un origen cuyo umbral se configura en Ajustes (Str_Notif_Mute_&lt;LabelKey&gt;).</summary>
public record EntityMute(string AlertKey, string EntityType, string LabelKey);

/// <summary>Origen de notificaciones. Colgar un servicio de negocio: una clase + servicios.
/// <para>El centro evalúa RequiredPermission antes de consultar: «preguntar sin permiso» se
/// vuelve estructuralmente imposible y el operador no ve resultados que se le denegarían.</para></summary>
public interface INotificationSource
{
    /// <summary>Clave de permiso para leer los resultados (null = apto para cualquier operador
    /// autenticado, p. ej. licencia). Toda fuente nueva debe declararla cuando sus datos vienen
    /// de un servicio gateado.</summary>
    string? RequiredPermission => null;

    Task<IReadOnlyList<NotificationItem>> GetAsync(CancellationToken ct = default);

    /// <summary>Entidades gestionadas (product lots, expiring lots, fixed assets):
    /// aquí y no en el panel de Ajustes, de modo que incorporar una exige declararlas para que la
    /// sección Notificaciones pueda sugerirlas — el panel nunca enumera entidades.
    /// Vacío = origen monitoreado sin umbral configurable (licencia, cierre de caja, sincronización).</summary>
    IReadOnlyList<EntityMute> Mutables => System.Array.Empty<EntityMute>();
}
