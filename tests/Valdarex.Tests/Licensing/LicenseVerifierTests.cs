/*
 * Checks that LicenseVerifier refuses raw JSON without the token prefix as Tampered, and a
 * prefixed token with no issuer as InvalidSignature. The fakes make the fingerprint match and the
 * clock look normal, so only format and signature decide.
 */
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;
using Xunit;

namespace Valdarex.Tests.Licensing;

public class LicenseVerifierTests
{
    private sealed class ThisMachine : IMachineFingerprint
    {
        public FingerprintResult Generate() => new() { Hash = "h" };
        public bool FuzzyMatch(IReadOnlyDictionary<string, string> stored, IReadOnlyDictionary<string, string> current, int maxDifferences = 1) => true;
    }

    private sealed class Clock : ITrustedTimeClock
    {
        public DateTime GetTrustedNow() => DateTime.UtcNow;
        public void UpdateWithServerTime(DateTime serverTime) { }
        public void UpdateWithEventTime(DateTime eventTime) { }
        public bool IsClockAnomaly(TimeSpan? tolerance = null) => false;
    }

    /// <summary>
    /// One static instance serves both tests; neither fake keeps any state.
    /// </summary>
    private static readonly LicenseVerifier Verifier = new(new ThisMachine(), new Clock());

    [Fact]
    public void A_text_without_the_token_prefix_is_refused_as_tampered()
    {
        var result = Verifier.Validate("{\"organizationId\":\"" + Guid.NewGuid() + "\"}", new FingerprintResult());

        Assert.False(result.IsValid);
        Assert.Equal(LicenseStatus.Tampered, result.Status);
    }

    [Fact]
    public void A_vendor_token_is_refused_while_no_vendor_key_is_trusted()
    {
        // This token has no issuedBy field, unlike the server-issued one in the format tests.
        var json = "{\"organizationId\":\"" + Guid.NewGuid() + "\",\"signature\":\"AAAA\"}";

        var result = Verifier.Validate(LicenseTokenFormat.Encode(json), new FingerprintResult());

        Assert.False(result.IsValid);
        Assert.Equal(LicenseStatus.InvalidSignature, result.Status);
    }
}
