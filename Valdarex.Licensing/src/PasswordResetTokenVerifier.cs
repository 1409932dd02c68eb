using Valdarex.Licensing.Abstractions;

namespace Valdarex.Licensing;

/// <summary>
/// Verifica un token de recuperación de contraseña con las llaves públicas embebidas: la
/// firma, que sea de recuperación y que no haya caducado.
/// </summary>
public sealed class PasswordResetTokenVerifier
{
    private readonly ITrustedTimeClock _clock;

    public PasswordResetTokenVerifier(ITrustedTimeClock clock) => _clock = clock;

    /// <summary>
    /// El token verificado, o null si la firma no cuadra, es de otro tipo, caducó o el
    /// reloj no es confiable.
    /// </summary>
    public PasswordResetToken? Verify(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        if (!PasswordResetTokenFormat.TryDecode(token, out var json, out var signature, out var parsed)) return null;
        if (!VendorSignature.Verify(PasswordResetTokenFormat.SignableBytes(json), signature)) return null;

        if (parsed!.Kind != PasswordResetTokenFormat.Kind) return null;
        if (_clock.IsClockAnomaly()) return null;
        if (_clock.GetTrustedNow() > parsed.ExpiresAt) return null;

        return parsed;
    }
}
