using System.Collections.Concurrent;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Lockout modular por intentos fallidos. Tras <c>_maxFailures</c> fallos consecutivos la
/// clave queda bloqueada <c>_lockDuration</c>; un acierto la reinicia. No cuenta nada más;
/// el llamador decide qué computa como fallo.
/// </summary>
public abstract class AttemptLimiter
{
    private readonly int _maxFailures;
    private readonly TimeSpan _lockDuration;
    private readonly TimeProvider _clock;

    // Failure count + lock expiry per key.
    private readonly ConcurrentDictionary<Guid, (int Failures, DateTimeOffset? LockedUntil)> _state = new();

    protected AttemptLimiter(int maxFailures, TimeSpan lockDuration, TimeProvider? clock = null)
    {
        _maxFailures = maxFailures;
        _lockDuration = lockDuration;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Tiempo de lockout que falta, o null si la clave no está bloqueada. El vencimiento se
    /// purga al consultar: un lockout caducado no debe contar contra quien lo sufrió.
    /// </summary>
    public TimeSpan? LockedFor(Guid key)
    {
        if (!_state.TryGetValue(key, out var entry) || entry.LockedUntil is not { } until)
        {
            return null;
        }

        var remaining = until - _clock.GetUtcNow();
        if (remaining > TimeSpan.Zero)
        {
            return remaining;
        }

        _state.TryRemove(new KeyValuePair<Guid, (int Failures, DateTimeOffset? LockedUntil)>(key, entry));
        return null;
    }

    public void RecordFailure(Guid key) =>
        _state.AddOrUpdate(key, _ => Next(0), (_, s) => Next(s.Failures));

    public void RecordSuccess(Guid key) => _state.TryRemove(key, out _);

    // The failure that reaches the limit opens the lock; earlier ones only count. Computed,
    // not read-then-written: an update factory may run more than once.
    private (int Failures, DateTimeOffset? LockedUntil) Next(int failures)
    {
        failures++;
        if (failures < _maxFailures)
        {
            return (failures, null);
        }

        return (failures, _clock.GetUtcNow() + _lockDuration);
    }
}
