using Valdarex.Ui.Core.Views.CostSheets;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valdarex.WinUI.Views
{
    /// <summary>
    /// Content of the dialog that adds or edits a cost-sheet line.
    /// </summary>
    public sealed partial class CostSheetLineDialogView : UserControl
    {
        public CostSheetLineDialogView()
        {
            InitializeComponent();

            // Focus is set on a later dispatcher tick rather than inside Loaded,
            // so the opening pass of the dialog has finished by then.
            // If enqueuing fails, focus is set right away.
            Loaded += (_, _) =>
            {
                if (DataContext is not CostSheetLineEditorViewModel viewModel) return;
                var focusId = viewModel.InitialFocusId;
                if (focusId is null) return;

                if (!DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                        () => FocusById(this, focusId)))
                {
                    FocusById(this, focusId);
                }
            };
        }

        // Checks for a last known price once the name has been entered.
        private void LineNameBox_LostFocus(object sender, RoutedEventArgs e) =>
            (DataContext as CostSheetLineEditorViewModel)?.CheckLastPrice();

        /// <summary>
        /// Walks the visual tree for the element whose AutomationId matches
        /// and gives it focus.
        /// </summary>
        private static void FocusById(DependencyObject root, string id)
        {
            var element = Find(root, id);
            if (element is null) return;

            // A match that is not a control itself is focused through its
            // first tab stop.
            var target = element as Control ?? FirstControl(element);
            target?.Focus(FocusState.Programmatic);
        }

        private static FrameworkElement? Find(DependencyObject root, string id)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement element &&
                    AutomationProperties.GetAutomationId(element) == id)
                {
                    return element;
                }

                var found = Find(child, id);
                if (found is not null) return found;
            }
            return null;
        }

        private static Control? FirstControl(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is Control control && control.IsTabStop) return control;

                var found = FirstControl(child);
                if (found is not null) return found;
            }
            return null;
        }
    }
}
