using System.Buffers.Binary;
using System.Security.Cryptography;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services.Branding;

/// <summary>
/// The organization's own icon: the image the administrator picks is stored in
/// <c>sys_settings(group 'app', name 'business_icon')</c>, which is what syncs to
/// every POS of the same company — a shortcut on a second computer then shows the
/// company's icon, not the generic one. The image is stored exactly as picked
/// (cropped to a square); rendering it into Windows icon frames is
/// <see cref="IBusinessIconRenderer"/>'s job.
///
/// As with every other app setting the row is optional: until an administrator
/// picks one, <see cref="GetPngAsync"/> returns <see langword="null"/> and everything
/// keeps using the generic icon.
/// </summary>
public sealed class BusinessIconService
{
    /// <summary>A picture larger than this is refused: the setting travels over the
    /// sync channel, and the icon is a symbol, not an illustration.</summary>
    public const int MaxSourceBytes = 10 * 1024 * 1024;

    public const string SettingGroup = "app";
    public const string SettingName = "business_icon";

    /// <summary>The stored image: square, at the most demanding frame size, so any
    /// other frame is a downscale rather than an upscale.</summary>
    private const int StoredSize = 256;

    private readonly ISettingsRepository _settings;
    private readonly IBusinessIconRenderer _renderer;
    private readonly ISessionService _session;
    private readonly AppIconProvider _provider;
    private readonly ILogger<BusinessIconService>? _log;
    private readonly string _brandingDirectory;

    public BusinessIconService(
        ISettingsRepository settings,
        IBusinessIconRenderer renderer,
        ISessionService session,
        AppIconProvider provider,
        ILogger<BusinessIconService>? log = null,
        string? brandingDirectory = null)
    {
        this._settings = settings;
        this._renderer = renderer;
        this._session = session;
        this._provider = provider;
        this._log = log;
        this._brandingDirectory = brandingDirectory ?? InstanceLocation.BrandingDirectory;
    }

    /// <summary>The icon file handed to every shortcut the application installs.</summary>
    public string IconFilePath => Path.Combine(this._brandingDirectory, "business.ico");

    /// <summary>
    /// The stored image, or <see langword="null"/> when no administrator ever
    /// picked one or the row is empty — which is the cleared state.
    /// </summary>
    public async Task<byte[]?> GetPngAsync(Guid? organizationId = null, CancellationToken ct = default)
    {
        var setting = await this._settings.GetAsync(
            organizationId ?? this._session.OrganizationId,
            SettingGroup, SettingName, ct: ct);

        if (string.IsNullOrWhiteSpace(setting?.Payload))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(setting.Payload);
        }
        catch (FormatException)
        {
            // A row this version cannot read is not a reason to fail every
            // shortcut the next install creates.
            return null;
        }
    }

    /// <summary>
    /// Picks <paramref name="source"/> as the business icon: crops it to a square,
    /// stores it (which syncs to the other POSes) and refreshes the icon on this
    /// computer too. False when the file could not be read as an image — nothing
    /// is stored or held back, the picture simply was not one.
    /// </summary>
    public async Task<bool> SetFromFileAsync(Stream source, CancellationToken ct = default)
    {
        var png = await PrepareAsync(source, ct);
        if (png is null)
        {
            return false;
        }

        await this.SaveAsync(Convert.ToBase64String(png), ct);
        await this.MaterializeAsync(null, ct);
        return true;
    }

    /// <summary>
    /// Publishes a square PNG that was already rendered elsewhere — the Settings
    /// screen's crop editor hands over exactly what the administrator composed
    /// (pan, zoom, background), so there is nothing left to render here and no
    /// second rendering to disagree with what they saw.
    /// </summary>
    /// <remarks>
    /// Used instead of <see cref="SetFromFileAsync"/> whenever a crop editor is
    /// involved: round-tripping the picture through a file and back would have
    /// to re-decode its format and would quietly recompress it.
    /// </remarks>
    public async Task<bool> SetPrerenderedPngAsync(byte[] png, CancellationToken ct = default)
    {
        if (!IsStoredSizePng(png))
        {
            return false;
        }

        // Only the setting is written here; refreshing this computer's icon file
        // is left to the caller.
        await this.SaveAsync(Convert.ToBase64String(png), ct);
        return true;
    }

    /// <summary>
    /// Empties the stored setting without touching this computer's icon file.
    /// </summary>
    public Task ClearSettingOnlyAsync(CancellationToken ct = default) => this.SaveAsync(string.Empty, ct);

    // What one picked through the editor looks like is knowable without decoding
    // the whole image: the PNG signature and the IHDR width and height. An
    // oversized or foreign frame is rejected: it would be published, synced to
    // every POS and inflate each stored setting row Settings loads.
    private static bool IsStoredSizePng(byte[] png)
    {
        const int signature = 8;
        const int maxBytes = 512 * 1024;

        var size = png.Length;
        return size > signature + 4 + 4 + 13 + 4 &&
               size <= maxBytes &&
               png.AsSpan(0, signature).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
               BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4)) == StoredSize &&
               BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20, 4)) == StoredSize;
    }

    /// <summary>
    /// Reads the picked file and renders it to a square PNG, applying every guard
    /// <see cref="SetFromFileAsync"/> has, without storing anything — the shortcut
    /// panel renders a <em>draft</em> this way. Null when the file could
    /// not be read as an image.
    /// </summary>
    public async Task<byte[]?> PrepareAsync(Stream source, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var raw = await ReadLimitedAsync(source, ct);
        if (raw is null)
        {
            return null;
        }

        try
        {
            var png = this._renderer.RenderSquarePng(new MemoryStream(raw), StoredSize);
            return png is not null && png.Length > 0 ? png : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this._log?.LogWarning(ex, "The business icon source could not be rendered");
            return null;
        }
    }

    /// <summary>
    /// Removes the business icon everywhere — back to the generic one. The stored
    /// setting stays with an empty payload rather than being deleted, so the
    /// clearing itself syncs (sync moves values, not absences).
    /// </summary>
    public async Task ClearAsync(CancellationToken ct = default)
    {
        await this.SaveAsync(string.Empty, ct);
        await this.MaterializeAsync(null, ct);
    }

    /// <summary>
    /// Makes the stored icon the one in use on this computer: writes the ICO
    /// Windows reads shortcut icons from and points <see cref="AppIconProvider"/>
    /// at it, or falls back to the generic icon when the business has none. Called
    /// at startup and after every change; cheap to call when nothing changed
    /// (it rewrites the file only when the content differs).
    /// </summary>
    public async Task<string?> MaterializeAsync(Guid? organizationId = null, CancellationToken ct = default)
    {
        var png = await this.GetPngAsync(organizationId, ct);

        byte[]? ico = null;
        if (png is not null)
        {
            ico = this.BuildIco(png);
            if (ico is null)
            {
                // The stored image exists but is not readable — treated exactly
                // like none, so a corrupt row can neither crash startup nor
                // blank every shortcut's icon.
                this._log?.LogWarning(
                    "The stored business icon could not be rendered; using the generic icon");
            }
        }

        if (ico is null)
        {
            this.DeleteFile();
            this._provider.SetBusinessIcon(null);
            return null;
        }

        // Shortcuts reference this exact path, so it is rewritten only when the
        // content changed.
        var path = this.IconFilePath;
        var changed = !File.Exists(path) || !SameContent(path, ico);
        if (changed)
        {
            Directory.CreateDirectory(this._brandingDirectory);
            await File.WriteAllBytesAsync(path, ico, ct);
        }

        // An image written INSIDE the file the provider already points at does not
        // change the path the provider holds, so resetting it would be a no-op and
        // the windows would keep the old frames. Rewriting the same file raises the
        // provider's own notification instead; a new path goes through
        // SetBusinessIcon.
        if (changed && string.Equals(this._provider.BusinessIconPath, path, StringComparison.OrdinalIgnoreCase))
        {
            this._provider.NotifyContentChanged();
        }
        else
        {
            this._provider.SetBusinessIcon(path);
        }
        return path;
    }

    // --- implementation ----------------------------------------------------

    /// <summary>Inner size of every frame the ICO carries, smallest first.</summary>
    public static readonly int[] IconSizes = [16, 24, 32, 48, 64, 128, 256];

    /// <summary>
    /// Renders <paramref name="png256"/> (a square, already cropped) down to every
    /// frame Windows asks for and stacks them into one ICO. Null when the source
    /// cannot be decoded any more — the caller then treats the icon as absent.
    /// </summary>
    private byte[]? BuildIco(byte[] png256)
    {
        var frames = new List<(int size, byte[] png)>();
        foreach (var size in IconSizes)
        {
            // Rendered from the already-cropped SQUARE, not re-cropped per size —
            // and the 256 frame is that image itself, byte for byte: feeding the
            // codec its own output again is a second lossy PNG generation, invisible
            // at 16px, but these frames are the EXE and shortcut icon where Explorer
            // shows 256px.
            byte[]? png;
            try
            {
                png = size == StoredSize ? png256 : this._renderer.RenderSquarePng(new MemoryStream(png256), size);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                this._log?.LogWarning(ex, "The stored business icon could not be decoded");
                return null;
            }
            if (png is null || png.Length == 0)
            {
                return null;
            }

            frames.Add((size, png));
        }

        return IcoFile.Write(frames);
    }

    private async Task SaveAsync(string payload, CancellationToken ct)
    {
        await this._settings.SaveAsync(new Setting
        {
            OrganizationId = this._session.OrganizationId,
            Group = SettingGroup,
            Name = SettingName,
            Payload = payload,
            UpdatedAt = DateTime.UtcNow,
        }, ct);
    }

    /// <summary>
    /// Reads the picked file without trusting its reported size: a stream that
    /// claims to be small can still grow while it is read.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(Stream source, CancellationToken ct)
    {
        if (source.CanSeek && source.Length > MaxSourceBytes)
        {
            return null;
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[81_920];
        int read;
        while ((read = await source.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > MaxSourceBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.Length > 0 ? buffer.ToArray() : null;
    }

    private static bool SameContent(string path, byte[] content)
    {
        try
        {
            return SHA256.HashData(File.ReadAllBytes(path)).AsSpan()
                .SequenceEqual(SHA256.HashData(content));
        }
        catch (IOException)
        {
            // Locked by an explorer preview or a shortcut being read right now:
            // rewrite — the next start will compare and settle.
            return false;
        }
    }

    private void DeleteFile()
    {
        try
        {
            if (File.Exists(this.IconFilePath))
            {
                File.Delete(this.IconFilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stale icon file is cosmetic; the provider is switched back to the
            // generic icon regardless.
            this._log?.LogWarning(ex, "Could not delete {Path}", this.IconFilePath);
        }
    }
}
