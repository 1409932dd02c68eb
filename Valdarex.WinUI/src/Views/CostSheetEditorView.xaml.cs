using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views
{
    /// <summary>
    /// Cost-structure editor workspace.
    /// </summary>
    public sealed partial class CostSheetEditorView : UserControl
    {
        public CostSheetEditorView()
        {
            InitializeComponent();

            // The header buttons live in a host sized by their parent.
            // A change in its width decides whether the row folds.
            HeaderButtonsHost.SizeChanged += (_, _) => UpdateHeaderButtons();

            // Discard toggles its visibility during normal operation.
            // We redraw to stay aligned with that.
            DiscardButton.RegisterPropertyChangedCallback(
                UIElement.VisibilityProperty, (_, _) => UpdateHeaderButtons());

            // Print's command arrives through its binding. The overflow menu
            // mirrors it, so it is copied over again whenever it changes.
            PrintButton.RegisterPropertyChangedCallback(
                Microsoft.UI.Xaml.Controls.Primitives.ButtonBase.CommandProperty,
                (_, _) => UpdateHeaderButtons());

            // Width arrives the first time. Some layouts need a second pass.
            Loaded += (_, _) => UpdateHeaderButtons();
        }

        /// <summary>
        /// What the buttons need when they are shown in full.
        /// </summary>
        internal double HeaderButtonsNaturalWidth()
        {
            // Only what is currently showing counts, so the row can fold as a
            // draft is created or discarded.
            var widths = new List<double>();
            foreach (var button in new[] { PrintButton, DiscardButton, PublishButton })
            {
                if (button.Visibility == Visibility.Collapsed) continue;
                button.Measure(new Windows.Foundation.Size(
                    double.PositiveInfinity, double.PositiveInfinity));
                widths.Add(button.DesiredSize.Width);
            }
            return widths.Sum() + HeaderButtons.Spacing * Math.Max(0, widths.Count - 1);
        }

        internal bool HeaderButtonsFolded => HeaderOverflow.Visibility == Visibility.Visible;

        /// <summary>
        /// Whether a notice of the list of gaps carries a mark that «No aplica» can put. Only such
        /// a notice gets the button: the item templates load it (x:Load) from this.
        /// </summary>
        public static bool CanSilence(Valdarex.Recipes.Enums.CostSheetSections? silences) => silences is not null;

        private void UpdateHeaderButtons()
        {
            var width = HeaderButtonsHost.ActualWidth;
            if (width <= 0) return;

            var folded = HeaderButtonsNaturalWidth() > width + 0.5;
            InlineActions.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
            HeaderOverflow.Visibility = folded ? Visibility.Visible : Visibility.Collapsed;

            // The overflow items mirror the inline buttons: the same commands,
            // and Discard's visibility, so a hidden Discard is not reachable
            // from the menu either.
            PrintMenuItem.Command = PrintButton.Command;
            DiscardMenuItem.Command = DiscardButton.Command;
            DiscardMenuItem.Visibility = DiscardButton.Visibility;
        }
    }
}
