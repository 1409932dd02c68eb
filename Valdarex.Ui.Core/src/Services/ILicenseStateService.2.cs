using Valdarex.Licensing.Models;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Estado vigente de la licencia en este equipo, compartido por toda la
/// aplicación.
/// </summary>
public interface ILicenseStateService
{
    /// <summary>
    /// Resultado vigente de la validación de la licencia.
    /// </summary>
    LicenseValidationResult Current { get; }

    /// <summary>
    /// Organización del token vigente; null si no hay token o si su
    /// organización está vacía.
    /// </summary>
    Guid? StoredOrganizationId
    {
        get
        {
            Guid? id = Current.Token?.OrganizationId;
            return id.HasValue && id.Value != Guid.Empty ? id : null;
        }
    }

    /// <summary>
    /// Organización del token vigente, o null si no hay token.
    /// </summary>
    Guid? OrganizationId => Current.Token?.OrganizationId;

    /// <summary>
    /// Indica que el estado cambió (activación o refresco): toda vista suscrita
    /// se revalida sola, sin recargar la aplicación.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Activa una licencia desde su JSON (la que entrega el operador como
    /// archivo o pegada) y devuelve el veredicto resultante.
    /// </summary>
    LicenseValidationResult Activate(string licenseJson);

    /// <summary>
    /// Activa una licencia para la organización indicada. Por defecto delega
    /// en <see cref="Activate(string)"/>.
    /// </summary>
    LicenseValidationResult Activate(string licenseJson, Guid organizationId)
        => Activate(licenseJson);

    /// <summary>
    /// Indica si la licencia vigente es válida y pertenece a la organización dada.
    /// </summary>
    bool CoversOrganization(Guid organizationId)
    {
        if (!Current.IsValid)
            return false;
        var token = Current.Token;
        return token is not null && token.OrganizationId == organizationId;
    }

    /// <summary>
    /// Recalcula el estado vigente y avisa a los suscriptores.
    /// </summary>
    void Refresh() { }
}
