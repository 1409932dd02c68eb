/*
 * Three tile faces, Big, Row and Avatar, numbered 0 to 2.
 */
namespace Valdarex.WinUI.Responsive;

public enum LoginTileFace
{
    Big = 0,
    Row = 1,
    Avatar = 2,
}
