/*
 * Four clock modes, Full to Hidden, numbered 0 to 3.
 */
namespace Valdarex.WinUI.Responsive;

public enum LoginClockMode
{
    Full = 0,
    Compact = 1,
    NoDate = 2,
    Hidden = 3,
}
