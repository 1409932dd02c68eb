/*
 * Gives the dashboard chart a bindable ItemsSource that its markup can read; the value lives in a
 * dependency property, so bindings and styles can set it, and the constructor loads the markup.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Valdarex.Ui.Core.Views.Dashboard;

namespace Valdarex.WinUI.Controls;

/// <summary>Seven-day sales bar chart for the dashboard; today's bar is drawn with the accent fill.</summary>
public sealed partial class WeekSalesChart : UserControl
{
    /// <summary>
    /// Registered with a null default, so the chart has no items until something sets one; any
    /// IEnumerable is accepted.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable),
            typeof(WeekSalesChart), new PropertyMetadata(null));

    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public WeekSalesChart()
    {
        InitializeComponent();
    }
}
