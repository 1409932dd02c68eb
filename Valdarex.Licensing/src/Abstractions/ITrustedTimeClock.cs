namespace Valdarex.Licensing.Abstractions;

public interface ITrustedTimeClock
{
    DateTime GetTrustedNow();

    /// <summary>
    /// Solo acepta la hora del server si es más nueva que la última guardada: no se puede
    /// hacer que el reloj retroceda con una respuesta vieja.
    /// </summary>
    void UpdateWithServerTime(DateTime serverTime);

    void UpdateWithEventTime(DateTime eventTime);

    /// <summary>
    /// El reloj se detecta retrocedido cuando la hora actual es anterior a la confiable
    /// guardada por más de la tolerancia.
    /// </summary>
    bool IsClockAnomaly(TimeSpan? tolerance = null);
}
