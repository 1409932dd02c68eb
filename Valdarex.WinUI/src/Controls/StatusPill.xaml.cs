/*
 * A reusable user control that shows a line of text with its own background and foreground brushes
 * and an optional dot, all exposed as dependency properties so XAML can bind or style them. Most
 * properties only store their value for the control's markup to read. Two properties have change
 * callbacks. ShowDot is turned into the DotVisibility value that the markup can bind to.
 * TextFontSize, when it holds a number, is pushed straight onto the TextBlockPart element, so the
 * constructor must load the markup before any of these values can take effect.
 */
namespace Valdarex.WinUI.Controls
{
    /// <summary>
    /// StatusPill
    /// </summary>
    public sealed partial class StatusPill : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public StatusPill()
        {
            // Loads the control's markup and assigns named elements such as TextBlockPart, which
            // OnTextFontSizeChanged writes to directly.
            this.InitializeComponent();
        }

        /// <summary>
        /// Defaults to an empty string rather than null, so bindings to it start with no text
        /// instead of a null value.
        /// </summary>
        public string Text
        {
            get
            {
                return (string)this.GetValue(TextProperty);
            }
            set
            {
                this.SetValue(TextProperty, value);
            }
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)(string.Empty)));
        /// <summary>
        /// Declared with new, so it hides the inherited Control.Background and is stored under a
        /// separate StatusPill-owned property. Code that sets Background through a Control-typed
        /// reference reaches the inherited property instead of this one.
        /// </summary>
        public new global::Microsoft.UI.Xaml.Media.Brush Background
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Media.Brush)this.GetValue(BackgroundProperty);
            }
            set
            {
                this.SetValue(BackgroundProperty, value);
            }
        }
        /// <summary>
        /// Defaults to null, meaning no brush until a caller or style supplies one.
        /// </summary>
        public static new readonly global::Microsoft.UI.Xaml.DependencyProperty BackgroundProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(Background),
            typeof(global::Microsoft.UI.Xaml.Media.Brush),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        /// <summary>
        /// Hides the inherited Foreground in the same way as Background. Its value is stored under
        /// this control's own property, not the base one.
        /// </summary>
        public new global::Microsoft.UI.Xaml.Media.Brush Foreground
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Media.Brush)this.GetValue(ForegroundProperty);
            }
            set
            {
                this.SetValue(ForegroundProperty, value);
            }
        }
        public static new readonly global::Microsoft.UI.Xaml.DependencyProperty ForegroundProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(Foreground),
            typeof(global::Microsoft.UI.Xaml.Media.Brush),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        /// <summary>
        /// Brush for the dot, defaulting to null. It is independent of whether the dot is shown.
        /// </summary>
        public global::Microsoft.UI.Xaml.Media.Brush DotBrush
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Media.Brush)this.GetValue(DotBrushProperty);
            }
            set
            {
                this.SetValue(DotBrushProperty, value);
            }
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty DotBrushProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(DotBrush),
            typeof(global::Microsoft.UI.Xaml.Media.Brush),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        /// <summary>
        /// Callers set this flag. OnShowDotChanged turns it into DotVisibility rather than the
        /// markup reading the bool directly.
        /// </summary>
        public bool ShowDot
        {
            get
            {
                return (bool)this.GetValue(ShowDotProperty);
            }
            set
            {
                this.SetValue(ShowDotProperty, value);
            }
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ShowDotProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ShowDot),
            typeof(bool),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false), new global::Microsoft.UI.Xaml.PropertyChangedCallback(OnShowDotChanged)));
        /// <summary>
        /// Derived from ShowDot, and the setter is private so only the change callback assigns it.
        /// </summary>
        public global::Microsoft.UI.Xaml.Visibility DotVisibility
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Visibility)this.GetValue(DotVisibilityProperty);
            }
            private set
            {
                this.SetValue(DotVisibilityProperty, value);
            }
        }
        /// <summary>
        /// The Collapsed default matches ShowDot's false default. The callback runs only when
        /// ShowDot changes, so this matching is what keeps the two in step before any change.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty DotVisibilityProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(DotVisibility),
            typeof(global::Microsoft.UI.Xaml.Visibility),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)global::Microsoft.UI.Xaml.Visibility.Collapsed));

        /// <summary>
        /// Maps the new ShowDot value: true gives Visible, false gives Collapsed.
        /// </summary>
        private static void OnShowDotChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            ((StatusPill)d).DotVisibility = ((bool)e.NewValue) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Null means no size has been set by this control, so the text keeps whatever FontSize the
        /// markup or styles give it.
        /// </summary>
        public global::System.Nullable<double> TextFontSize
        {
            get
            {
                return (global::System.Nullable<double>)this.GetValue(TextFontSizeProperty);
            }
            set
            {
                this.SetValue(TextFontSizeProperty, value);
            }
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextFontSizeProperty =
        global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(TextFontSize),
            typeof(global::System.Nullable<double>),
            typeof(global::Valdarex.WinUI.Controls.StatusPill),
            new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null), new global::Microsoft.UI.Xaml.PropertyChangedCallback(OnTextFontSizeChanged)));

        /// <summary>
        /// Copies a numeric value onto TextBlockPart.FontSize and ignores null. Setting 14 and then
        /// null therefore leaves the text at 14 instead of reverting it.
        /// </summary>
        private static void OnTextFontSizeChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            StatusPill s = (StatusPill)d;
            if (e.NewValue is double v) s.TextBlockPart.FontSize = v;
        }
    }
}
