/*
 * Hashes and checks passwords for IPasswordHasher through the BCrypt.Net library, using a fixed
 * work factor of 12.
 */
using Valdarex.Auth.Abstractions;

namespace Valdarex.Ui.Core.Infrastructure.Auth;

public class BcryptPasswordHasher : IPasswordHasher
{
    public string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password, workFactor: 12);

    public bool Verify(string password, string hash) =>
        BCrypt.Net.BCrypt.Verify(password, hash);
}
