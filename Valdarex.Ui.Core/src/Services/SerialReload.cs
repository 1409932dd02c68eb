/*
 * Serialises asynchronous reloads behind a one-slot semaphore. RunAsync runs every queued call in
 * turn. RunLatest gives each call a ticket and runs it only if no newer ticket was issued before
 * it got the slot.
 */
using System.Diagnostics;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Ejecuta una recarga asíncrona con dos garantías que un agregador ordinario no da:
/// no dos en vuelo a la vez, y que gana la ÚLTIMA en pedirse.
/// </summary>
/// <remarks>
/// <para>
/// Un solo filtro que cambia dispara hoy dos recargas (los lanza el setter y el
/// combo), y sin defensa el resultado visible es <b>el de la más
/// lenta</b>. Esta clase centraliza la
/// defensa que ya existe pantalla por pantalla (<c>_reloadGate</c>) y le
/// añade el descarte.
/// </para>
/// <para>
/// El semáforo sigue siendo necesario: dos recargas concurrentes pueden tocar una
/// propiedad que la otra está escribiendo a mitad.
/// </para>
/// </remarks>
public sealed class SerialReload
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _latest;

    /// <summary>Espera su turno y ejecuta, aunque otra recarga ya estuviera en curso.</summary>
    public async Task RunAsync(Func<Task> work)
    {
        await _gate.WaitAsync();
        try { await work(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// La variante <b>que gana la última en pedirse</b>, para las recargas que
    /// puede lanzar el operador: si una más nueva llega durante la espera se vuelve
    /// <i>sin ejecutar</i> en vez de ejecutarse igualmente y sobreescribir la
    /// vista con un resultado que se pidió antes.
    /// </summary>
    /// <remarks>
    /// Los errores, salvo la cancelación, se trazan y se pasan a <paramref name="onError"/>
    /// en lugar de propagarse.
    /// </remarks>
    public async Task RunLatest(Func<Task> work, Action<Exception>? onError = null)
    {
        // The ticket is taken before waiting, so requests are ordered by when they were asked, not
        // by when they acquire the gate.
        int mine = Interlocked.Increment(ref _latest);
        await _gate.WaitAsync();
        try
        {
            // Example: A (ticket 1) is running while B (2) and C (3) queue. Whichever of them gets
            // the slot first, B finds 3 and returns without running, and only C runs.
            if (mine != Volatile.Read(ref _latest)) return;
            await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates. The early return above also releases the gate through
            // finally.
            Trace.TraceError(ex.ToString());
            onError?.Invoke(ex);
        }
        finally { _gate.Release(); }
    }
}
