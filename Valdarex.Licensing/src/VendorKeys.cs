using System.Security.Cryptography;

namespace Valdarex.Licensing;

/// <summary>
/// Las llaves públicas de verificación, embebidas como recursos del assembly.
/// El engine nunca consulta la red en tiempo de ejecución.
///
/// vendor-public.pem es la llave maestra actual. Las retiradas viven en
/// vendor-retired-*.pem, un recurso PEM por llave.
/// </summary>
public static class VendorKeys
{
    public const string PlaceholderMarker = "VALDAREX-VENDOR-KEY-NOT-GENERATED";

    private const string VendorResource = "Valdarex.Licensing.Keys.vendor-public.pem";
    private const string TestResource = "Valdarex.Licensing.Keys.test-public.pem";

    /// <summary>
    /// Siempre false: la llave de prueba no entra en el set de confianza compilado.
    /// </summary>
    public const bool TrustsTestKey = false;

    private const string ResourcePrefix = "Valdarex.Licensing.Keys.";

    internal static IReadOnlyList<byte[]> Trusted { get; } = Load();

    /// <summary>
    /// La llave pública en PEM a SubjectPublicKeyInfo DER; false si no se pudo o si es
    /// la marca de llave no generada.
    /// </summary>
    public static bool TryParsePublicKey(string pem, out byte[] subjectPublicKeyInfo)
    {
        subjectPublicKeyInfo = [];
        if (string.IsNullOrWhiteSpace(pem) || pem.Contains(PlaceholderMarker, StringComparison.Ordinal))
            return false;

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            subjectPublicKeyInfo = key.ExportSubjectPublicKeyInfo();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static List<byte[]> Load()
    {
        var keys = new List<byte[]>();

        if (TryParsePublicKey(ReadResource(VendorResource), out var current)) keys.Add(current);

        // Orden dado por el nombre del recurso (ordinal): independiente del orden de compilación.
        foreach (var name in typeof(VendorKeys).Assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith($"{ResourcePrefix}vendor-retired-", StringComparison.Ordinal)
                                 && n.EndsWith(".pem", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            if (TryParsePublicKey(ReadResource(name), out var old)
                && !keys.Any(k => k.AsSpan().SequenceEqual(old)))
                keys.Add(old);
        }

        return keys;
    }

    private static string? ReadResource(string name)
    {
        var assembly = typeof(VendorKeys).Assembly;
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
