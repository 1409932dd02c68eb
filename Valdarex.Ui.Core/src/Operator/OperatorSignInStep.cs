/*
 * Stages of operator sign-in: password, TOTP code, enrolment, recovery codes, then done.
 */
namespace Valdarex.Ui.Core.Operator;

public enum OperatorSignInStep
{
    Password,
    Totp,
    Enrol,
    RecoveryCodes,
    Done
}
