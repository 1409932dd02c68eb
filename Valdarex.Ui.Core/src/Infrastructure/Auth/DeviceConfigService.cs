/*
 * Stores per-device settings as strings in one JSON file, and each public accessor reads or writes
 * a single key through Read and Write. Nothing is cached: every read parses the whole file again.
 * Write loads the existing object, replaces one key and rewrites the file, so other keys are kept.
 * A missing or unreadable file makes reads return null and makes writes start from an empty
 * object.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Configuración per-dispositivo fuera de Valdarex.db.
/// Lee/escribe por clave preservando el JSON existente.
/// </summary>
public class DeviceConfigService
{
    private readonly string _path;
    private static readonly JsonSerializerOptions _opts = new() { WriteIndented = true };

    public DeviceConfigService() : this(InstanceLocation.DeviceConfigPath) { }

    public DeviceConfigService(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    // ── accessors por clave ──────────────────────────────────────────────

    public string AuthMode => Read("auth_mode") ?? "local";
    public void SetAuthMode(string mode) => Write("auth_mode", mode);

    /// <summary>
    /// Only the exact string "true" counts as done. A missing key, an unreadable file or any other
    /// text reads as false.
    /// </summary>
    public bool InitialDownloadDone => Read("initial_download_done") == "true";
    public void SetInitialDownloadDone(bool done) => Write("initial_download_done", done ? "true" : "false");

    public string Theme => Read("theme") ?? "violet";
    public void SetTheme(string theme) => Write("theme", theme);

    public string Density => Read("density") ?? "comfortable";
    public void SetDensity(string density) => Write("density", density);

    public string? ApiUrl => Read("api_url");
    public void SetApiUrl(string url) => Write("api_url", url);

    // Update feed for the installed sites. Null = unconfigured; EffectiveUpdateSource
    // falls back to the default.
    public string? UpdateSource => Read("update_source");
    public const string DefaultUpdateSource = "https://app.pos-vendor.example/updates/windows/";

    /// <summary>
    /// A blank value made only of whitespace also falls back to the default. A configured value is
    /// returned trimmed, so a stored " x " yields "x".
    /// </summary>
    public string EffectiveUpdateSource =>
        string.IsNullOrWhiteSpace(UpdateSource) ? DefaultUpdateSource : UpdateSource.Trim();

    /// <summary>
    /// A null source is stored as an empty string, which EffectiveUpdateSource then treats as
    /// unconfigured.
    /// </summary>
    public void SetUpdateSource(string source) => Write("update_source", source?.Trim() ?? string.Empty);

    /// <summary>
    /// Last organization + device a kiosk operator signed into.
    /// </summary>
    public Guid? RememberedOrganizationId => ReadGuid("login_organization_id");
    public Guid? RememberedDeviceId => ReadGuid("login_device_id");

    public void RememberLoginTarget(Guid organizationId, Guid deviceId)
    {
        Write("login_organization_id", organizationId.ToString());
        Write("login_device_id", deviceId.ToString());
    }

    /// <summary>
    /// A missing, malformed or empty GUID is reported as null.
    /// </summary>
    private Guid? ReadGuid(string key) =>
        Guid.TryParse(Read(key), out var g) && g != Guid.Empty ? g : null;

    // ── lectura genérica (devuelve null si ausente/inválido) ─────────────

    private string? Read(string key)
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            // GetValue<string> throws when the key holds a number, bool or object instead of a
            // string. The catch turns that, like a parse error, into null.
            return JsonNode.Parse(File.ReadAllText(_path))?[key]?.GetValue<string>();
        }
        catch
        {
            return null;
        }
    }

    // ── escritura que preserva el resto ──────────────────────────────────

    private void Write(string key, string value)
    {
        // Creating the parent folder first lets the first write on a fresh install succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        JsonObject root;
        try
        {
            // AsObject throws when the JSON root is not an object. That case and a corrupt file
            // both fall to an empty object, so the old content is lost on write.
            root = File.Exists(_path)
                ? JsonNode.Parse(File.ReadAllText(_path))?.AsObject() ?? new JsonObject()
                : new JsonObject();
        }
        catch
        {
            root = new JsonObject();
        }
        root[key] = value;
        File.WriteAllText(_path, root.ToJsonString(_opts));
    }
}
