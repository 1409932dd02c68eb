/*
 * A user control that exposes two label strings, an optional start date, an optional end date and
 * a date width as dependency properties, so that XAML can bind and style them. The constructor
 * loads the control's markup through InitializeComponent. Each property wrapper reads and writes
 * the matching registered field. The two date setters also skip SetValue when the new value equals
 * the current one.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

public sealed partial class DateRangeFilterBar : global::Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Both label properties default to an empty string rather than null, so the string casts in
    /// the getters return "" when nothing has been set.
    /// </summary>
    public static readonly global::Microsoft.UI.Xaml.DependencyProperty FromLabelProperty =
    global::Microsoft.UI.Xaml.DependencyProperty.Register(
        nameof(FromLabel),
        typeof(string),
        typeof(DateRangeFilterBar),
        new global::Microsoft.UI.Xaml.PropertyMetadata(string.Empty));

    public static readonly global::Microsoft.UI.Xaml.DependencyProperty ToLabelProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ToLabel),
            typeof(string),
            typeof(DateRangeFilterBar),
            new global::Microsoft.UI.Xaml.PropertyMetadata(string.Empty));

    /// <summary>
    /// Both dates default to null, which means no date is chosen.
    /// </summary>
    public static readonly global::Microsoft.UI.Xaml.DependencyProperty FromDateProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(FromDate),
            typeof(System.DateTime?),
            typeof(DateRangeFilterBar),
            new global::Microsoft.UI.Xaml.PropertyMetadata(null));

    public static readonly global::Microsoft.UI.Xaml.DependencyProperty ToDateProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ToDate),
            typeof(System.DateTime?),
            typeof(DateRangeFilterBar),
            new global::Microsoft.UI.Xaml.PropertyMetadata(null));

    /// <summary>
    /// The default is written as the double literal 180d because the metadata default has to match
    /// the registered double type, and an int 180 would not match.
    /// </summary>
    public static readonly global::Microsoft.UI.Xaml.DependencyProperty DateWidthProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(DateWidth),
            typeof(double),
            typeof(DateRangeFilterBar),
            new global::Microsoft.UI.Xaml.PropertyMetadata(180d));


    public string FromLabel
    {
        get => (string)GetValue(FromLabelProperty);
        set => SetValue(FromLabelProperty, value);
    }

    public string ToLabel
    {
        get => (string)GetValue(ToLabelProperty);
        set => SetValue(ToLabelProperty, value);
    }

    public DateRangeFilterBar()
    {
        this.InitializeComponent();
    }

    public System.DateTime? FromDate
    {
        get => (System.DateTime?)GetValue(FromDateProperty);
        set
        {
            // The static Equals treats two nulls as equal, so setting null when the value is
            // already null writes nothing. DateTime equality compares only ticks, so the same
            // instant with a different Kind also counts as unchanged. Bindings that write through
            // the dependency property go straight to SetValue and skip this check.
            if (!Equals(FromDate, value))
            {
                SetValue(FromDateProperty, value);
            }
        }
    }

    public System.DateTime? ToDate
    {
        get => (System.DateTime?)GetValue(ToDateProperty);
        set
        {
            if (!Equals(ToDate, value))
            {
                SetValue(ToDateProperty, value);
            }
        }
    }

    public double DateWidth
    {
        get => (double)GetValue(DateWidthProperty);
        set => SetValue(DateWidthProperty, value);
    }
}
