namespace Valdarex.Licensing;

/// <summary>
/// Cada estado de validación de la licencia.
/// </summary>
public enum LicenseStatus
{
    Valid,
    NotActivated,
    Expired,
    InvalidSignature,
    FingerprintMismatch,
    Tampered,
    ClockAnomaly,
    WrongOrganization
}
