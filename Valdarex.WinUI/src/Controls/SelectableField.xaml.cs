using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Valdarex.WinUI.Controls
{
    /// <summary>
    /// An input with a round selector beside one edit field. The selector marks the chosen field;
    /// while the field is not chosen it is disabled and a transparent layer covers it, so a tap
    /// anywhere on it selects the field instead of engaging the edit, and keyboard focus then moves
    /// to the field's first control.
    /// </summary>
    public sealed partial class SelectableField
    {
        public SelectableField() => InitializeComponent();

        /// <summary>The input published to the consumer; hosted inside the mounting border.</summary>
        public object? Field
        {
            get => GetValue(FieldProperty);
            set => SetValue(FieldProperty, value);
        }

        public static readonly DependencyProperty FieldProperty =
            DependencyProperty.Register(nameof(Field), typeof(object),
                typeof(SelectableField), new PropertyMetadata(null));

        /// <summary>The selection bit, two-way; a consumer may write it from outside (Clear).</summary>
        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool),
                typeof(SelectableField), new PropertyMetadata(false));

        /// <summary>Caption for the selector's accessible name and ToolTip, e.g. "Day Price".</summary>
        public string SelectorLabel
        {
            get => (string)GetValue(SelectorLabelProperty);
            set => SetValue(SelectorLabelProperty, value);
        }

        public static readonly DependencyProperty SelectorLabelProperty =
            DependencyProperty.Register(nameof(SelectorLabel), typeof(string),
                typeof(SelectableField), new PropertyMetadata(string.Empty));

        /// <summary>
        /// First tap on the covered field: select it, then, once the selection has applied and the
        /// field is enabled, move focus to the hosted field's first focusable control.
        /// </summary>
        private void ChooseLayer_Tapped(object sender, TappedRoutedEventArgs e)
        {
            e.Handled = true;

            IsSelected = true; // the two-way binding carries it to the selector

            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                ((UIElement?)FocusHelpers.FindFirstFocusable(FieldHost))?.Focus(FocusState.Pointer));
        }
    }
}
