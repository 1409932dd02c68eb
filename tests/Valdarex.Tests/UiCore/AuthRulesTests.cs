using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Xunit;

namespace Valdarex.Tests.UiCore;

/// <summary>The sign-in rules the PIN, recovery and new-user jobs rest on.</summary>
public sealed class AuthRulesTests
{
    /// <summary>
    /// Text outside four to six digits, or with a letter in it, is a bad shape. Repeated digits and
    /// ascending or descending runs such as 3456 or 987654 are trivial, while 1357 steps by two and
    /// passes.
    /// </summary>
    [Theory]
    [InlineData(null, PinCheck.BadShape)]
    [InlineData("123", PinCheck.BadShape)]
    [InlineData("1234567", PinCheck.BadShape)]
    [InlineData("12a4", PinCheck.BadShape)]
    [InlineData("1111", PinCheck.Trivial)]
    [InlineData("3456", PinCheck.Trivial)]
    [InlineData("987654", PinCheck.Trivial)]
    [InlineData("1357", PinCheck.Valid)]
    [InlineData("250813", PinCheck.Valid)]
    public void A_pin_is_four_to_six_digits_and_not_a_run_or_a_repeat(string? pin, PinCheck expected)
        => Assert.Equal(expected, PinRules.Check(pin));

    [Fact]
    public async Task The_fifth_wrong_pin_locks_that_user_on_that_device_until_cleared()
    {
        // The PIN limiter keeps its counts through the settings repository, here the in-memory
        // one, so a count written by one call is read by the next.
        var limiter = new PinAttemptLimiter(new MemorySettings());
        Guid org = Guid.NewGuid(), device = Guid.NewGuid(), otherDevice = Guid.NewGuid(), user = Guid.NewGuid();

        // MaxFailures minus one failures, four when the limit is five, leave the user unlocked;
        // the next failure locks and reports a count of 5.
        for (var i = 1; i < PinAttemptLimiter.MaxFailures; i++)
            Assert.False((await limiter.RecordFailureAsync(org, device, user)).Locked);
        var fifth = await limiter.RecordFailureAsync(org, device, user);

        Assert.True(fifth.Locked);
        Assert.Equal(5, fifth.Failures);
        Assert.True((await limiter.GetAsync(org, device, user)).Locked);
        // The count is keyed by device as well as user: the same user on another device starts at
        // zero.
        Assert.Equal(0, (await limiter.GetAsync(org, otherDevice, user)).Failures);

        // Clearing resets both the lock and the count.
        await limiter.ClearAsync(org, device, user);
        var cleared = await limiter.GetAsync(org, device, user);
        Assert.False(cleared.Locked);
        Assert.Equal(0, cleared.Failures);
    }

    [Fact]
    public void A_recovery_code_is_read_back_whatever_its_case_dashes_or_spaces()
    {
        // Once its dashes are taken out, the code has RecoveryCode.Length characters, all from
        // RecoveryCode.Alphabet, in six dash-separated groups.
        var code = RecoveryCode.Generate();
        var compact = code.Replace("-", string.Empty);

        Assert.Equal(RecoveryCode.Length, compact.Length);
        Assert.Equal(6, code.Split('-').Length);
        Assert.All(compact, c => Assert.Contains(c, RecoveryCode.Alphabet));
        Assert.Equal(compact, RecoveryCode.Normalize(code));
        // Normalize folds case and drops dashes, spaces and surrounding blanks, so the lowercased,
        // space-separated form reads back as the same compact code.
        Assert.Equal(compact, RecoveryCode.Normalize(" " + code.ToLowerInvariant().Replace("-", " ") + " "));
    }

    /// <summary>
    /// Null and blank text, five groups instead of six, and a sixth group ending in zero, capital O
    /// or one all normalize to null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("2345-6789-ABCD-EFGH-JKMN")]
    [InlineData("2345-6789-ABCD-EFGH-JKMN-PQR0")]
    [InlineData("2345-6789-ABCD-EFGH-JKMN-PQRO")]
    [InlineData("2345-6789-ABCD-EFGH-JKMN-PQR1")]
    public void A_recovery_code_of_the_wrong_length_or_with_a_look_alike_character_is_refused(string? typed)
        => Assert.Null(RecoveryCode.Normalize(typed));

    [Fact]
    public void Recovery_locks_after_five_failures_for_fifteen_minutes_and_a_success_resets_the_count()
    {
        // The recovery limiter reads the time from the TimeProvider it is given, so the test can
        // move past the lock's expiry by hand.
        var clock = new ManualClock();
        var limiter = new RecoveryAttemptLimiter(clock);
        Guid admin = Guid.NewGuid(), other = Guid.NewGuid();

        for (var i = 1; i < RecoveryAttemptLimiter.MaxFailures; i++) limiter.RecordFailure(admin);
        Assert.Null(limiter.LockedFor(admin));

        // The fifth failure locks for exactly fifteen minutes, measured from the moment of
        // locking; another admin stays unlocked.
        limiter.RecordFailure(admin);
        Assert.Equal(TimeSpan.FromMinutes(15), limiter.LockedFor(admin));
        Assert.Null(limiter.LockedFor(other));

        // Once the clock has moved the full fifteen minutes, the lock is over.
        clock.Advance(TimeSpan.FromMinutes(15));
        Assert.Null(limiter.LockedFor(admin));

        // The lock's expiry starts the count again, and so does a success.
        for (var i = 1; i < RecoveryAttemptLimiter.MaxFailures; i++) limiter.RecordFailure(admin);
        Assert.Null(limiter.LockedFor(admin));
        // Four failures and then a success: the failure after it counts as the first, so there is
        // no lock.
        limiter.RecordSuccess(admin);
        limiter.RecordFailure(admin);
        Assert.Null(limiter.LockedFor(admin));
    }

    [Fact]
    public void A_temporary_password_is_twelve_characters_with_no_look_alikes()
    {
        // Fifty passwords are drawn, so the character check covers many samples and at least two
        // of them must differ.
        var passwords = Enumerable.Range(0, 50).Select(_ => TemporaryPassword.Generate()).ToList();

        Assert.All(passwords, p => Assert.Equal(TemporaryPassword.Length, p.Length));
        // Each character must be an ASCII letter or digit, and none may be 0, O, 1, l or I.
        Assert.All(passwords, p => Assert.DoesNotContain(p, c => "0O1lI".Contains(c) || !char.IsAsciiLetterOrDigit(c)));
        Assert.True(passwords.Distinct().Count() > 1);
    }

    /// <summary>A clock the test moves by hand.</summary>
    private sealed class ManualClock : TimeProvider
    {
        private DateTimeOffset _now = new(2026, 1, 15, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }

    /// <summary>Settings rows in memory, keyed as the settings table keys them.</summary>
    private sealed class MemorySettings : ISettingsRepository
    {
        /// <summary>
        /// Rows match on organization, group, name, scope and scope id together.
        /// </summary>
        private readonly List<Setting> _rows = [];

        public Task<Setting?> GetAsync(Guid organizationId, string group, string name,
            SettingScope scope = SettingScope.Organization, Guid? scopeId = null, CancellationToken ct = default)
            => Task.FromResult(_rows.FirstOrDefault(r => r.OrganizationId == organizationId && r.Group == group
                && r.Name == name && r.Scope == scope && r.ScopeId == scopeId));

        public Task<IReadOnlyList<Setting>> GetByGroupAsync(Guid organizationId, string group, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<Setting>>(_rows.Where(r => r.OrganizationId == organizationId && r.Group == group).ToList());

        /// <summary>
        /// Saving first removes any row with the same key, so each key holds at most one row.
        /// </summary>
        public async Task SaveAsync(Setting setting, CancellationToken ct = default)
        {
            if (await GetAsync(setting.OrganizationId, setting.Group, setting.Name, setting.Scope, setting.ScopeId, ct) is { } old)
                _rows.Remove(old);
            _rows.Add(setting);
        }
    }
}
