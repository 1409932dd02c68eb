namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>
/// Outcome of a PIN attempt: the result on success, whether the key is locked,
/// and how many tries were left.
/// </summary>
public record PinAuthAttempt(
    LocalAuthResult? Result,
    bool Locked = false,
    int? RemainingTries = null)
{
    public bool Succeeded => Result is not null;
}
