namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>Hides a secret for storage with no protection of its own to rely on.</summary>
public interface ISecretProtector
{
    /// <summary>The hidden form of a secret, for storage.</summary>
    string Protect(string secret);

    /// <summary>What a hidden form stands for.</summary>
    string Unprotect(string protectedText);
}
