/*
 * Tests the login-name rules. A name with no at sign becomes one lower-case address for each
 * distinct, non-blank domain, while a full address is used on its own. A domain is accepted only
 * if it has at least two well-formed labels.
 */
using Valdarex.Auth.Login;
using Xunit;

namespace Valdarex.Tests.Auth;

public class LoginNameRuleTests
{
    [Fact]
    public void A_short_name_stands_for_itself_under_each_distinct_active_domain()
    {
        Assert.True(LoginNameRule.IsShortName("  Ana "));
        // The four domains collapse to two: case and a leading at sign are ignored, the duplicate
        // is dropped, the blank entry is skipped, and first-seen order is kept.
        Assert.Equal(
            new[] { "ana@shop.example", "ana@other.example" },
            LoginNameRule.CandidateEmails(" Ana ", ["@Shop.Example", "shop.example", "other.example", " "]));

        // A full address is taken alone, whatever the domains.
        Assert.False(LoginNameRule.IsShortName("ana@x.example"));
        // The address is only lower-cased.
        Assert.Equal(new[] { "ana@x.example" }, LoginNameRule.CandidateEmails("Ana@X.example", ["shop.example"]));
        // A blank name yields no candidates at all.
        Assert.Empty(LoginNameRule.CandidateEmails("   ", ["shop.example"]));
    }

    [Fact]
    public void A_domain_needs_two_labels_none_starting_or_ending_with_a_hyphen()
    {
        // Surrounding spaces and a leading at sign are stripped before the domain is checked.
        Assert.True(LoginNameRule.IsValidDomain(" @Shop.Example "));
        Assert.False(LoginNameRule.IsValidDomain("localhost"));
        Assert.False(LoginNameRule.IsValidDomain("-shop.example"));
        Assert.False(LoginNameRule.IsValidDomain("shop-.example"));
        // Every label fits, but the whole is past 253 characters.
        Assert.False(LoginNameRule.IsValidDomain(string.Join('.', Enumerable.Repeat(new string('a', 60), 5))));
    }
}
