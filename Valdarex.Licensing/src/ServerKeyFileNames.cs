namespace Valdarex.Licensing;

/// <summary>
/// Los nombres de los archivos de la llave y el certificado del servidor.
/// </summary>
public static class ServerKeyFileNames
{
    public const string Private = "server-license-key.pem";
    public const string Public = "server-license-key.pub.pem";
    public const string Certificate = "server-license-cert.txt";
    public const string SecretsDirectory = "/run/secrets";
    public const string LegacyPrivate = "valdarex_server_license_key";
    public const string LegacyCertificate = "valdarex_server_license_cert";
}
