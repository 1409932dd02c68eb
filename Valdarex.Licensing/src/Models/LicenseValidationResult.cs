/*
 * Holds one validation outcome (a status, the token if read, and a message); Ok and Fail build its
 * two shapes, and IsValid checks only the status.
 */
namespace Valdarex.Licensing.Models;

public class LicenseValidationResult
{
    public LicenseStatus Status { get; init; }

    /// <summary>La licencia deserializada; null si no pudo leerse el token.</summary>
    public LicenseToken? Token { get; init; }

    public string? Message { get; init; }

    public bool IsValid => Status == LicenseStatus.Valid;

    public static LicenseValidationResult Ok(LicenseToken token) => new() { Status = LicenseStatus.Valid, Token = token };

    /// <summary>
    /// Fail leaves Token null, even when the token was read.
    /// </summary>
    public static LicenseValidationResult Fail(LicenseStatus status, string message) => new() { Status = status, Message = message };
}
