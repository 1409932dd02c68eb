/*
 * The outcomes an access-recovery attempt can end in, with success listed first.
 */
namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>What an access-recovery attempt came to.</summary>
public enum RecoveryStatus
{
    Recovered,
    InvalidCode,
    Locked,
    NotAnAdministrator,
    TooShort,
    Mismatch
}
