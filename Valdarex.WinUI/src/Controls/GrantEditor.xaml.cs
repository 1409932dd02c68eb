/*
 * Hosts a WinUI user control whose Editor dependency property holds a GrantEditorViewModel;
 * whenever Editor changes, the property's callback points RowsList.ItemsSource at that view
 * model's Rows, or at null when Editor is cleared.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Views.License;
namespace Valdarex.WinUI.Controls
{
    public sealed partial class GrantEditor : 
        global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// The callback runs only when Editor changes, so it reads Rows only at that moment;
        /// bindings set the property directly without passing through the wrapper below.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty EditorProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "Editor", typeof(global::Valdarex.Ui.Core.Views.License.GrantEditorViewModel), typeof(global::Valdarex.WinUI.Controls.GrantEditor), new global::Microsoft.UI.Xaml.PropertyMetadata(null, (DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            {
                ((global::Valdarex.WinUI.Controls.GrantEditor)d).RowsList.ItemsSource = (e.NewValue as global::Valdarex.Ui.Core.Views.License.GrantEditorViewModel)?.Rows;
            }));

        public GrantEditor()
        {
            // InitializeComponent must run first because it creates RowsList, which the change
            // callback uses.
            InitializeComponent();
        }

        /// <summary>
        /// Editor
        /// </summary>
        public global::Valdarex.Ui.Core.Views.License.GrantEditorViewModel Editor
        {
            get
            {
                return (global::Valdarex.Ui.Core.Views.License.GrantEditorViewModel)this.GetValue(EditorProperty);
            }
            set
            {
                // Storing a different value fires the change callback registered above.
                this.SetValue(EditorProperty, value);
            }
        }
    }
}
