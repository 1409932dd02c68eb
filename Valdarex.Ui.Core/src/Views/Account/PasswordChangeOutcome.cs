/*
 * Changed is the one outcome that alters anything; CurrentIncorrect, TooShort and Mismatch each
 * stop the change.
 */
namespace Valdarex.Ui.Core.Views.Account;

/// <summary>
/// Why a password change stopped short of changing anything. The order is the reading order of the
/// form: a wrong current password says so before a mismatched confirmation.
/// </summary>
public enum PasswordChangeOutcome
{
    Changed,
    CurrentIncorrect,
    TooShort,
    Mismatch
}
