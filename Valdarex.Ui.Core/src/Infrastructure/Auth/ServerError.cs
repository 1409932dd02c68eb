namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Why an authentication call failed, in terms a screen can put in front of its operator.
/// </summary>
/// <remarks>
/// A value, not an exception: a wrong code or an unreachable server is the expected way
/// an attempt fails. Ui.Core raises or returns one of these and the view decides how to say it.
/// </remarks>
public enum ServerError
{
    /// <summary>Nothing went wrong; the call succeeded.</summary>
    None,

    /// <summary>The server could not be reached: no network, or an unreadable answer.</summary>
    Unreachable,

    /// <summary>The license allows a single device and one has already been added.</summary>
    MultiDeviceRequired,

    /// <summary>The license was issued for another product or its signature does not hold.</summary>
    LicenseInvalid,

    /// <summary>The entered license is not active or has expired.</summary>
    LicenseRequired,

    /// <summary>The license was issued for a different organization than the one being activated.</summary>
    LicenseWrongOrganization,

    /// <summary>The device credential was not accepted.</summary>
    InvalidDeviceCredential,

    /// <summary>This device has been revoked on the server.</summary>
    DeviceRevoked,

    /// <summary>That organization already exists on the server.</summary>
    OrganizationAlreadyRegistered,

    /// <summary>Registering further devices needs the signed-in account.</summary>
    CurrentCredentialRequired,

    /// <summary>The device belongs to another organization.</summary>
    DeviceBelongsToAnotherOrganization,

    /// <summary>No organization was given to activate.</summary>
    OrganizationRequired,

    /// <summary>The account is temporarily locked after repeated wrong attempts.</summary>
    TooManyAttempts,

    /// <summary>A full email address is needed.</summary>
    FullEmailRequired,

    /// <summary>The email and password were not accepted.</summary>
    InvalidCredentials,

    /// <summary>The organization has been suspended on the server.</summary>
    OrganizationSuspended,

    /// <summary>
    /// This build and the server speak protocol versions too far apart to talk at all.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="Unreachable"/> on purpose: waiting does not fix it, a newer build does.
    /// </remarks>
    ProtocolMismatch,

    /// <summary>The server rejected the request for a reason the client does not name.</summary>
    Unexpected
}
