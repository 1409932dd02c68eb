namespace Valdarex.Auth.Models;

/// <summary>A session token issued by <see cref="Abstractions.ITokenService"/>, with its expiry.</summary>
public sealed record TokenResult(string Token, DateTime ExpiresAt);
