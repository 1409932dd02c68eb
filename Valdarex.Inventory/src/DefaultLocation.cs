/*
 * Returns the same id for an organization on every call: the 16-byte MD5 digest of a prefixed id
 * string fills the Guid.
 */
namespace Valdarex.Inventory;

public static class DefaultLocation
{
    // One well-known id per tenant, not a global one, so two organizations do
    // not collapse into the same location entity.
    public static Guid IdFor(Guid organizationId) => new(System.Security.Cryptography.MD5.HashData(
        System.Text.Encoding.UTF8.GetBytes("default-location|" + organizationId.ToString("D"))));
}
