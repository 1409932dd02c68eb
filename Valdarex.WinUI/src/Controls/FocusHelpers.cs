using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace Valdarex.WinUI.Controls;

/// <summary>Focus lookups shared by the composite controls.</summary>
public static class FocusHelpers
{
    /// <summary>
    /// The first element inside <paramref name="scope"/> that can take keyboard focus, in tab
    /// order, or null when there is none (or the scope is not loaded yet).
    /// </summary>
    public static DependencyObject? FindFirstFocusable(DependencyObject? scope) =>
        scope is null ? null : FocusManager.FindFirstFocusableElement(scope);
}
