/*
 * Wraps a repeater of day bars in a scroll viewer and lets the host switch it between fixed-width
 * and sideways-scrolling modes. ItemsSource feeds the repeater through the XAML binding, while
 * setting Scrollable runs ApplyScrollable through the property's change callback, which edits the
 * viewer and the repeater layout in place.
 */
namespace Valdarex.WinUI.Controls
{
    public sealed partial class WeekSalesChart : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        private readonly Microsoft.UI.Xaml.Controls.Layout _fillLayout;

        public WeekSalesChart()
        {
            this.InitializeComponent();
            _fillLayout = Bars.Layout;
        }

        public global::System.Collections.IEnumerable ItemsSource
        {
            get { return (global::System.Collections.IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public bool Scrollable
        {
            get { return (bool)GetValue(ScrollableProperty); }
            set { SetValue(ScrollableProperty, value); }
        }

        /// <summary>
        /// Turns horizontal scrolling on or off. When on, it also swaps the one-row fill grid for a
        /// horizontal stack, so bars keep their own width and can run past the viewer's edge.
        /// </summary>
        private void ApplyScrollable(bool scrollable)
        {
            Scroller.HorizontalScrollBarVisibility = scrollable
                ? Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto
                : Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled;
            Scroller.HorizontalScrollMode = scrollable
                ? Microsoft.UI.Xaml.Controls.ScrollMode.Enabled
                : Microsoft.UI.Xaml.Controls.ScrollMode.Disabled;
            if (scrollable)
            {
                Bars.Layout = new Microsoft.UI.Xaml.Controls.StackLayout
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    Spacing = 4,
                };
            }
            else
            {
                Bars.Layout = _fillLayout;
            }
        }

        public static readonly Microsoft.UI.Xaml.DependencyProperty ItemsSourceProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            "ItemsSource",
            typeof(global::System.Collections.IEnumerable),
            typeof(global::Valdarex.WinUI.Controls.WeekSalesChart),
            new Microsoft.UI.Xaml.PropertyMetadata(null)
        );

        /// <summary>
        /// The default of false matches the XAML's disabled scrolling. The callback runs only when
        /// the value changes, so it need not fire at startup.
        /// </summary>
        public static readonly Microsoft.UI.Xaml.DependencyProperty ScrollableProperty =
        Microsoft.UI.Xaml.DependencyProperty.Register(
            "Scrollable",
            typeof(bool),
            typeof(global::Valdarex.WinUI.Controls.WeekSalesChart),
            new Microsoft.UI.Xaml.PropertyMetadata(false, (d, e) => ((global::Valdarex.WinUI.Controls.WeekSalesChart)d).ApplyScrollable((bool)e.NewValue))
        );
    }
}
