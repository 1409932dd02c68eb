using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Controls;

/// <summary>Reorder ghost-shape mode.</summary>
public enum ReorderGhostShape { Rows, Tiles }
