/*
 * Checks that a licence token is a fixed prefix followed by an encoding of the JSON document with
 * no '=' characters. TryDecode must ignore surrounding whitespace and refuse a changed prefix, a
 * broken or empty body, and null. It also checks that LicenseVerifier refuses server-issued tokens
 * whose key certificate it cannot trust, and tokens with an unknown issuer.
 */
using Valdarex.Licensing;
using Valdarex.Licensing.Abstractions;
using Valdarex.Licensing.Models;
using Xunit;

namespace Valdarex.Tests.Licensing;

public class LicenseTokenFormatTests
{
    [Fact]
    public void A_token_carries_its_document_unchanged_behind_the_prefix()
    {
        const string json = "{\"customer\":\"Cafetería Ñandú\",\"features\":[\"pos\"]}";

        var token = LicenseTokenFormat.Encode(json);

        Assert.StartsWith(LicenseTokenFormat.Prefix, token);
        Assert.DoesNotContain('=', token);
        // Leading spaces and a trailing newline are ignored.
        Assert.True(LicenseTokenFormat.TryDecode("  " + token + "\n", out var back));
        Assert.Equal(json, back);
    }

    [Fact]
    public void Text_without_the_exact_prefix_or_with_a_broken_body_is_no_token()
    {
        var token = LicenseTokenFormat.Encode("{}");

        // Lowercasing the whole token is enough to make it fail.
        Assert.False(LicenseTokenFormat.TryDecode(token.ToLowerInvariant(), out _));
        Assert.False(LicenseTokenFormat.TryDecode(LicenseTokenFormat.Prefix + "*not base64*", out _));
        // A prefix with an empty body is still not a token.
        Assert.False(LicenseTokenFormat.TryDecode(LicenseTokenFormat.Prefix, out _));
        Assert.False(LicenseTokenFormat.TryDecode(null, out _));
    }

    /// <summary>
    /// The fingerprint always matches, so only the token's own checks can reject it.
    /// </summary>
    private sealed class AnyMachine : IMachineFingerprint
    {
        public FingerprintResult Generate() => new() { Hash = "h" };
        public bool FuzzyMatch(IReadOnlyDictionary<string, string> stored, IReadOnlyDictionary<string, string> current, int maxDifferences = 1) => true;
    }

    /// <summary>
    /// Reports the system time and never an anomaly, so dates do not decide the result.
    /// </summary>
    private sealed class Clock : ITrustedTimeClock
    {
        public DateTime GetTrustedNow() => DateTime.UtcNow;
        public void UpdateWithServerTime(DateTime serverTime) { }
        public void UpdateWithEventTime(DateTime eventTime) { }
        public bool IsClockAnomaly(TimeSpan? tolerance = null) => false;
    }

    [Fact]
    public void A_server_issued_token_is_refused_unless_a_trusted_certificate_vouches_for_its_key()
    {
        // The certificate and signature values here are not valid.
        var json = "{\"organizationId\":\"" + Guid.NewGuid() + "\",\"issuedBy\":\"server\",\"keyCertificate\":\"forged\",\"signature\":\"AAAA\"}";
        var unknownIssuer = "{\"organizationId\":\"" + Guid.NewGuid() + "\",\"issuedBy\":\"shop\",\"signature\":\"AAAA\"}";
        var verifier = new LicenseVerifier(new AnyMachine(), new Clock());

        var result = verifier.Validate(LicenseTokenFormat.Encode(json), new FingerprintResult());

        Assert.False(result.IsValid);
        Assert.Equal(LicenseStatus.InvalidSignature, result.Status);
        // The issuer "shop" is also refused with InvalidSignature.
        Assert.Equal(LicenseStatus.InvalidSignature, verifier.Validate(LicenseTokenFormat.Encode(unknownIssuer), new FingerprintResult()).Status);
    }
}
