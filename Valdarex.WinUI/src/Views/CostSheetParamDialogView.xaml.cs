/*
 * Once the control loads, moves keyboard focus to the FormTextBox whose automation id equals the
 * view model's InitialFocusKey and records it in FocusedBox, searching the visual tree depth-first
 * from a low-priority dispatcher callback.
 */
using Valdarex.WinUI.Controls;
using Valdarex.Ui.Core.Views.CostSheets;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace Valdarex.WinUI.Views;

public sealed partial class CostSheetParamDialogView : UserControl
{
    public CostSheetParamDialogView()
    {
        InitializeComponent();
        Loaded += (_, _) => FocusInitialBox();
    }

    /// <summary>
    /// Stays null until a matching box is found and focused.
    /// </summary>
    public FormTextBox? FocusedBox { get; private set; }

    private void FocusInitialBox()
    {
        // Nothing is focused when DataContext is not a CostSheetParamEditorViewModel or the key is
        // null.
        if ((DataContext as CostSheetParamEditorViewModel)?.InitialFocusKey is not { } key) return;

        // Defer until the inner TextBoxes are inside the visual tree
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (Find(this, key) is { } box)
            {
                FocusedBox = box;
                box.InnerTextBox.Focus(FocusState.Programmatic);
            }
        });
    }

    /// <summary>
    /// Pre-order depth-first search that returns the first match and never looks inside a matched
    /// box's children; returns null when nothing matches.
    /// </summary>
    private static FormTextBox? Find(DependencyObject parent, string key)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FormTextBox box && AutomationProperties.GetAutomationId(box) == key)
                return box;

            if (Find(child, key) is { } found) return found;
        }
        return null;
    }
}
