/*
 * Two values, Rows and Tiles, numbered 0 and 1.
 */
namespace Valdarex.WinUI.Controls;

public enum ReorderGhostShape
{
    Rows = 0,
    Tiles = 1,
}
