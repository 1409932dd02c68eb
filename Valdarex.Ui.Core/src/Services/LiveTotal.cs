/*
 * A total that one side publishes and an open dialog follows: the POS publishes the amount left to
 * pay whenever the cart changes, and the open checkout dialog follows it until it closes (disposing
 * what Follow returned).
 */
namespace Valdarex.Ui.Core.Services;

/// <summary>A published total that followers receive on each change.</summary>
public sealed class LiveTotal
{
    private event Action<decimal>? Changed;

    /// <summary>Hands <paramref name="total"/> to every follower.</summary>
    public void Publish(decimal total) => Changed?.Invoke(total);

    /// <summary>Calls <paramref name="apply"/> with each published total until the result is disposed.</summary>
    public IDisposable Follow(Action<decimal> apply)
    {
        Changed += apply;
        return new Unfollow(this, apply);
    }

    private sealed class Unfollow(LiveTotal owner, Action<decimal> apply) : IDisposable
    {
        public void Dispose() => owner.Changed -= apply;
    }
}
