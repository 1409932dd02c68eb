/*
 * Horizontal alignments for printed content: left, right or center.
 */
namespace Valdarex.Ui.Core.Services.Printing;

public enum PrintAlign
{
    Left,
    Right,
    Center
}
