namespace Valdarex.WinUI.Responsive;

/// <summary>How the user tiles on the login screen are drawn.</summary>
public enum LoginTileFace
{
    Big = 0,
    Row = 1,
    Avatar = 2,
}
