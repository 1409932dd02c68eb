/*
 * Hands out a device access token, obtained by redeeming the stored refresh token at the
 * configured server address. The token is reused until two minutes before it expires. A failed
 * redeem is sorted into one of three kinds. A network or unexpected failure only sets Offline, so
 * the next request tries again. A protocol mismatch records the version the server asked for. Any
 * other error blocks the provider, and every later request then returns null without contacting
 * the server until Unblock or Reset. Changed fires only when the blocked reason or the protocol
 * notice really changes, never for Offline.
 */
using Valdarex.Licensing.Abstractions;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Infrastructure.Licensing;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Infrastructure.Sync;

/// <summary>
/// El origen único del token de dispositivo. Le pide uno al servidor y se lo da a todo el que lo
/// pida.
///
/// Si no se puede hablar con el servidor por red, queda marcado como sin conexión y se vuelve a
/// intentar en la siguiente petición.
///
/// Lo que el servidor rechaza bloquea al dispositivo hasta Unblock o Reset.
/// </summary>
public sealed class DeviceSyncAuth : IDeviceAccessTokenProvider
{
    /// <summary>Se renueva antes de caducar — una petición que sale justo con el vencimiento puede
    /// llegarle ya caducada al servidor.</summary>
    static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(2);

    private readonly ServerEnrollmentClient _client;
    private readonly DeviceCredentialStore _credentials;
    private readonly DeviceConfigService _deviceConfig;
    private readonly LocalLicenseStore _licenseStore;
    private readonly ISessionService _session;
    private readonly IMachineFingerprint? _fingerprint;
    private readonly ILicenseStateService? _licenseState;

    /// <summary>
    /// Guards _token and _expiresAt together, so a reader never pairs a new token with an old
    /// expiry; the status properties are written outside it.
    /// </summary>
    private readonly Lock _gate;
    private string? _token;
    private DateTime _expiresAt;

    /// <summary>Si el dispositivo lleva licencia de organización emitida por el servidor, y cuándo
    /// termina.</summary>
    public bool OrganizationLicenseKnown { get; private set; }
    public DateOnly? OrganizationLicenseExpiresAt { get; private set; }

    public DeviceSyncAuth(ServerEnrollmentClient client, DeviceCredentialStore credentials,
        DeviceConfigService deviceConfig, LocalLicenseStore licenseStore, ISessionService session,
        IMachineFingerprint? fingerprint = null, ILicenseStateService? licenseState = null)
    {
        _client = client;
        _credentials = credentials;
        _deviceConfig = deviceConfig;
        _licenseStore = licenseStore;
        _session = session;
        _fingerprint = fingerprint;
        _licenseState = licenseState;
        _gate = new Lock();
    }

    /// <summary>Por qué no hay conexión definitiva — lo para todo. Null, conectado.</summary>
    public ServerError? BlockedReason { get; private set; }

    /// <summary>No se pudo hablar con el servidor por red ahora mismo. La conexión sigue.</summary>
    public bool Offline { get; private set; }

    /// <summary>El cliente no habla el protocolo del servidor — cuál pide el servidor y desde
    /// cuándo. Null, entiende.</summary>
    public ProtocolMismatchInfo? ProtocolMismatch { get; private set; }

    public void NoteProtocolMismatch(string? required)
    {
        // A blank or missing version is stored as "?" so the notice still has something to show.
        var want = string.IsNullOrWhiteSpace(required) ? "?" : required.Trim();
        // Repeating the same version keeps the original SinceUtc and raises no Changed; for
        // example, "2.1" reported twice keeps the first timestamp.
        if (ProtocolMismatch?.Required == want) return;

        ProtocolMismatch = new ProtocolMismatchInfo(want, DateTime.UtcNow);
        Changed?.Invoke();
    }

    public void ClearProtocolMismatch()
    {
        if (ProtocolMismatch == null) return;
        ProtocolMismatch = null;
        Changed?.Invoke();
    }

    public event Action? Changed;

    /// <summary>Emparejado: hay dirección de servidor y credencial guardada.</summary>
    public bool IsConnected =>
        !string.IsNullOrWhiteSpace(_deviceConfig.ApiUrl) && _credentials.Exists;

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // Once blocked, no request reaches the server until Unblock or Reset.
        if (BlockedReason != null) return null;

        // With the two-minute margin, a token expiring at 10:00 is reused until 09:58, and later
        // calls redeem again.
        lock (_gate)
            if (_token != null && _expiresAt - RenewBefore > DateTime.UtcNow)
                return _token;

        var url = _deviceConfig.ApiUrl;
        // Not paired: returns null without touching Offline or the blocked state.
        if (string.IsNullOrWhiteSpace(url) || !_credentials.Exists) return null;

        var redeem = await RedeemAtAsync(url, ct);
        if (redeem.Succeeded)
        {
            // The organisation licence fields change only on a successful redeem and keep their
            // last values after failures.
            OrganizationLicenseKnown = redeem.Value!.OrganizationLicenseIssuedByServer;
            OrganizationLicenseExpiresAt = redeem.Value.OrganizationLicenseExpiresAt;
            lock (_gate)
            {
                _token = redeem.Value.AccessToken;
                // The expiry is marked as UTC whatever Kind it arrived with, so the comparison
                // with DateTime.UtcNow above holds.
                _expiresAt = DateTime.SpecifyKind(redeem.Value.ExpiresAt, DateTimeKind.Utc);
            }
            Offline = false;
            return _token;
        }

        switch (redeem.Error)
        {
            case ServerError.Unreachable:
            case ServerError.Unexpected:
                Offline = true;
                break;
            case ServerError.ProtocolMismatch:
                Offline = false;
                NoteProtocolMismatch(redeem.Detail?.RequiredProtocol);
                break;
            default:
                Offline = false;
                // A rejected credential is recorded as InvalidDeviceCredential; every other
                // rejection is recorded under its own code.
                Block(redeem.Error == ServerError.InvalidCredentials
                    ? ServerError.InvalidDeviceCredential : redeem.Error);
                break;
        }
        return null;
    }

    /// <summary>Canjea el refresh token contra un servidor concreto — el sondeo del emparejar, donde
    /// todavía no hay conexión que usar. Falla con InvalidDeviceCredential si no hay credencial
    /// guardada.</summary>
    public async Task<ServerResult<DeviceAccessToken>> RedeemAtAsync(string url, CancellationToken ct = default)
    {
        // Does not look at BlockedReason and does not touch the token, Offline or Block, so a
        // pairing probe leaves the connection state as it is.
        var credential = _credentials.Load();
        if (credential == null)
            return ServerResult.Fail<DeviceAccessToken>(ServerError.InvalidDeviceCredential);

        // Sends the device id, the stored refresh token, the local licence and, when a fingerprint
        // service is present, its components; a licence returned by any successful redeem is
        // activated, pairing probes included.
        var result = await _client.RedeemAsync(url, _session.DeviceId, credential.RefreshToken, _licenseStore.Load(), ct,
            _fingerprint?.Generate().Components);

        // Si el servidor manda la licencia de la organización, se activa.
        if (result.Succeeded && result.Value!.License is { Length: > 0 } serverLicense)
            _licenseState?.Activate(serverLicense);

        return result;
    }

    public void Invalidate()
    {
        lock (_gate) _token = null;
    }

    /// <summary>
    /// Drops the cached token even when the reason is already set; Changed fires only for a new
    /// reason.
    /// </summary>
    public void Block(ServerError reason)
    {
        Invalidate();
        if (BlockedReason == reason) return;
        BlockedReason = reason;
        Changed?.Invoke();
    }

    /// <summary>Deja de estar bloqueado y de contar como sin conexión.</summary>
    public void Unblock()
    {
        // Offline is cleared even when nothing was blocked, and that alone raises no Changed.
        Offline = false;
        if (BlockedReason == null) return;
        BlockedReason = null;
        Changed?.Invoke();
    }

    /// <summary>Vuelve a cero: sin token, sin aviso de protocolo y sin bloqueo.</summary>
    public void Reset(){ Invalidate(); ClearProtocolMismatch(); Unblock(); }
}
