using System.Linq;

namespace Valdarex.WinUI.Controls
{
    public sealed partial class NotificationMuteToggles : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TitleProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                "Title",
                typeof(string),
                typeof(global::Valdarex.WinUI.Controls.NotificationMuteToggles),
                new global::Microsoft.UI.Xaml.PropertyMetadata(string.Empty)
            );

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ItemsSourceProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                "ItemsSource",
                typeof(global::System.Collections.IEnumerable),
                typeof(global::Valdarex.WinUI.Controls.NotificationMuteToggles),
                new global::Microsoft.UI.Xaml.PropertyMetadata(null)
            );

        public NotificationMuteToggles()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public global::System.Collections.IEnumerable ItemsSource
        {
            get => (global::System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public global::Microsoft.UI.Xaml.Visibility SectionVisibility(global::System.Collections.IEnumerable items)
        {
            if (items == null || !items.Cast<object>().Any())
            {
                return global::Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            return global::Microsoft.UI.Xaml.Visibility.Visible;
        }

        public double EffectiveOpacity(bool isEnabled)
        {
            return isEnabled ? 1d : 0.45;
        }

        private void MuteToggle_Toggled(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is not global::Microsoft.UI.Xaml.Controls.ToggleSwitch toggle || toggle.DataContext == null)
            {
                return;
            }

            dynamic item = toggle.DataContext;
            if (toggle.IsOn == item.IsOn)
            {
                return;
            }

            item.ToggleCommand.Execute(null);
        }
    }
}
