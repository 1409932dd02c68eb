/*
 * The operator console's screens, from sign-in to issuing a local license.
 */
namespace Valdarex.Ui.Core.Operator;

public enum OperatorScreen
{
    SignIn,
    Businesses,
    Business,
    Audit,
    Plans,
    LocalLicense
}
