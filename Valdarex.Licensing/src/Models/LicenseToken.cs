namespace Valdarex.Licensing.Models;

/// <summary>
/// La licencia firmada. La propiedad Signature es la única que NO entra en el payload
/// firmado — el resto, incluido IssuedBy y KeyCertificate, sí.
/// </summary>
public class LicenseToken
{
    public Guid LicenseId { get; init; }

    /// <summary>La organización a la que pertenece la licencia.</summary>
    public Guid OrganizationId { get; init; }

    public string Customer { get; init; } = string.Empty;

    /// <summary>
    /// El HardwareHash al que la licencia está amarrada. Vacío si la licencia no necesita
    /// hardware.
    /// </summary>
    public string MachineFingerprint { get; init; } = string.Empty;

    /// <summary>
    /// Los componentes del fingerprint, para que el match difuso siga funcionando tras un
    /// cambio de hardware. Vacío cuando no hay máquina: no hay nada que comparar.
    /// </summary>
    public IReadOnlyDictionary<string, string> FingerprintComponents { get; init; } = new Dictionary<string, string>();

    public DateOnly IssuedAt { get; init; }

    /// <summary>null = perpetua.</summary>
    public DateOnly? ExpiresAt { get; init; }

    /// <summary>Las funciones que la licencia habilita.</summary>
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Fronteras con valor: cuántas tiendas y bodegas como máximo. La ausencia de una
    /// clave significa ilimitado.
    /// </summary>
    public IReadOnlyDictionary<string, int?> Grants { get; init; } = new Dictionary<string, int?>();

    /// <summary>
    /// Vacío: lo firma la llave maestra directa. "server": lo firma la llave del servidor,
    /// cuyo certificado trae en KeyCertificate.
    /// </summary>
    public string IssuedBy { get; init; } = string.Empty;

    /// <summary>El certificado de la llave del servidor; vacío si lo firma la maestra.</summary>
    public string KeyCertificate { get; init; } = string.Empty;

    public string Signature { get; init; } = string.Empty;
}
