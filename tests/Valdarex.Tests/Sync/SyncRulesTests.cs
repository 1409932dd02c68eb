/*
 * Pins three sync rules with no server or database: how the last-write-wins resolver picks between
 * two changes, that the keyed gate makes work on one key wait while other keys go straight
 * through, and the protocol version that new changes and push requests carry.
 */
using Valdarex.Sync;
using Xunit;

namespace Valdarex.Tests.Sync;

public class SyncRulesTests
{
    [Fact]
    public void The_later_change_wins_and_a_tie_goes_to_the_greater_id_whichever_side_asks()
    {
        var resolver = new LastWriteWinsConflictResolver();
        var at = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var older = new ChangeLog { CreatedAt = at };
        // The two changes are one second apart. The later one must come back as the same object in
        // both argument orders, so the resolver cannot simply favour its first or its second
        // argument.
        var newer = new ChangeLog { CreatedAt = at.AddSeconds(1) };
        Assert.Same(newer, resolver.Resolve(older, newer));
        Assert.Same(newer, resolver.Resolve(newer, older));

        // With equal timestamps the ids differ only in their last digit, so the tie goes to the
        // greater id whichever side is passed first.
        var low = new ChangeLog { Id = Guid.Parse("00000000-0000-0000-0000-000000000001"), CreatedAt = at };
        var high = new ChangeLog { Id = Guid.Parse("00000000-0000-0000-0000-000000000002"), CreatedAt = at };
        Assert.Same(high, resolver.Resolve(low, high));
        Assert.Same(high, resolver.Resolve(high, low));
    }

    [Fact]
    public async Task Steps_on_one_key_run_one_at_a_time_and_other_keys_do_not_wait()
    {
        var account = Guid.NewGuid();
        // The first entry on the key is held, undisposed, while the rest of the test runs.
        var first = await KeyedGate.EnterAsync(account, CancellationToken.None);

        // A second entry on the same key is started but not awaited, and it must still be pending
        // after an entry on a fresh key has been taken and released at once.
        var second = KeyedGate.EnterAsync(account, CancellationToken.None);
        using (await KeyedGate.EnterAsync(Guid.NewGuid(), CancellationToken.None)) { }
        Assert.False(second.IsCompleted);

        // Releasing the first entry lets the waiting one through; the five-second limit makes a
        // stuck gate fail with a timeout instead of hanging the run.
        first.Dispose();
        (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
    }

    [Fact]
    public void A_change_and_a_push_carry_the_protocol_version_the_server_expects()
    {
        Assert.Equal("4.8", SyncConstants.ProtocolVersion);
        Assert.Equal(SyncConstants.ProtocolVersion, new ChangeLog().ProtocolVersion);
        Assert.Equal(SyncConstants.ProtocolVersion, new Valdarex.Sync.Protocol.SyncPushRequest().ProtocolVersion);
    }
}
