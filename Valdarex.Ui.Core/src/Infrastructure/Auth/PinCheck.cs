/*
 * Three verdicts on a PIN: acceptable, wrongly shaped, or too trivial.
 */
namespace Valdarex.Ui.Core.Infrastructure.Auth;

/// <summary>Whether a PIN is acceptable.</summary>
public enum PinCheck
{
    Valid,
    BadShape,
    Trivial
}
