using System.Security.Cryptography;

namespace Valdarex.Licensing;

/// <summary>
/// La verificación de una firma contra cualquiera de las llaves embebidas del
/// proveedor, actuales o retiradas (<see cref="VendorKeys.Trusted"/>). Sin red.
/// </summary>
internal static class VendorSignature
{
    public static bool Verify(byte[] data, byte[] signature)
    {
        try
        {
            foreach (var key in VendorKeys.Trusted)
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(key, out _);
                if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256)) return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }
}
