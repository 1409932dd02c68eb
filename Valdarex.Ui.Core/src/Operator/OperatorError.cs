/*
 * Reasons an operator call can fail. None means no failure, and Unexpected covers anything the
 * client does not name.
 */
namespace Valdarex.Ui.Core.Operator;

/// <summary>Why an operator console call failed.</summary>
public enum OperatorError
{
    None,
    Unreachable,
    InvalidCredentials,
    InvalidCode,
    ChallengeExpired,
    TooManyAttempts,
    SessionExpired,
    NotFound,
    AlreadyInState,
    KeyNotConfigured,
    UserInvalid,
    EmailTaken,
    InvalidInput,
    Unexpected
}
