using System.Windows.Input;
using Microsoft.UI.Xaml;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// Plain data handed to a <see cref="RowOverflowMenu"/>: the owning page, the row, the overflow
/// content, and the delete command together with whether the delete entry is shown. The menu's
/// popup uses this object as its DataContext.
/// </summary>
public sealed record RowOverflowContext(
    object Page,
    object Row,
    object OverflowContent,
    ICommand DeleteCommand,
    bool ShowDelete);
