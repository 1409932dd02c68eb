using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Button whose pointer is the system hand, used by tappable row cards and
/// any custom button with no platform hand semantics of its own.
/// </summary>
public sealed class RowButton : Button
{
    public RowButton()
    {
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}
