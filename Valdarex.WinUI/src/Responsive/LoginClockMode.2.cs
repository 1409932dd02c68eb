namespace Valdarex.WinUI.Responsive;

/// <summary>How the clock on the login screen is shown.</summary>
public enum LoginClockMode
{
    Full = 0,
    Compact = 1,
    NoDate = 2,
    Hidden = 3,
}
