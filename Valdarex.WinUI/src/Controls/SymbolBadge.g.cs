#pragma warning disable 1591

namespace Valdarex.WinUI.Controls
{
    /// <summary>
    /// SymbolBadge
    /// </summary>
    public sealed partial class SymbolBadge : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// SymbolBadge
        /// </summary>
        public SymbolBadge()
        {
            this.InitializeComponent();
        }


            /// <summary>
            /// Text dependency property.
            /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(Text),
                typeof(global::System.String),
                typeof(global::Valdarex.WinUI.Controls.SymbolBadge),
                new global::Microsoft.UI.Xaml.PropertyMetadata(global::System.String.Empty)
            );

                /// <summary>
                /// Gets or sets the Text property.
                /// </summary>
            public global::System.String Text
            {
                get
                {
                    return (global::System.String)this.GetValue(TextProperty);
                }
                set
                {
                    this.SetValue(TextProperty, value);
                }
            }

            /// <summary>
            /// BadgeSize dependency property.
            /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty BadgeSizeProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(BadgeSize),
                typeof(global::System.Double),
                typeof(global::Valdarex.WinUI.Controls.SymbolBadge),
                new global::Microsoft.UI.Xaml.PropertyMetadata(44d)
            );

                /// <summary>
                /// Gets or sets the BadgeSize property.
                /// </summary>
            public global::System.Double BadgeSize
            {
                get
                {
                    return (global::System.Double)this.GetValue(BadgeSizeProperty);
                }
                set
                {
                    this.SetValue(BadgeSizeProperty, value);
                }
            }

            /// <summary>
            /// CornerRadius dependency property.
            /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty CornerRadiusProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(CornerRadius),
                typeof(global::Microsoft.UI.Xaml.CornerRadius),
                typeof(global::Valdarex.WinUI.Controls.SymbolBadge),
                new global::Microsoft.UI.Xaml.PropertyMetadata(new global::Microsoft.UI.Xaml.CornerRadius(12d))
            );

                /// <summary>
                /// Gets or sets the CornerRadius property.
                /// </summary>
            public global::Microsoft.UI.Xaml.CornerRadius CornerRadius
            {
                get
                {
                    return (global::Microsoft.UI.Xaml.CornerRadius)this.GetValue(CornerRadiusProperty);
                }
                set
                {
                    this.SetValue(CornerRadiusProperty, value);
                }
            }

            /// <summary>
            /// BadgeBackground dependency property.
            /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty BadgeBackgroundProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(BadgeBackground),
                typeof(global::Microsoft.UI.Xaml.Media.Brush),
                typeof(global::Valdarex.WinUI.Controls.SymbolBadge),
                new global::Microsoft.UI.Xaml.PropertyMetadata(null)
            );

                /// <summary>
                /// Gets or sets the BadgeBackground property.
                /// </summary>
            public global::Microsoft.UI.Xaml.Media.Brush BadgeBackground
            {
                get
                {
                    return (global::Microsoft.UI.Xaml.Media.Brush)this.GetValue(BadgeBackgroundProperty);
                }
                set
                {
                    this.SetValue(BadgeBackgroundProperty, value);
                }
            }

            /// <summary>
            /// BadgeForeground dependency property.
            /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty BadgeForegroundProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(BadgeForeground),
                typeof(global::Microsoft.UI.Xaml.Media.Brush),
                typeof(global::Valdarex.WinUI.Controls.SymbolBadge),
                new global::Microsoft.UI.Xaml.PropertyMetadata(null)
            );

                /// <summary>
                /// Gets or sets the BadgeForeground property.
                /// </summary>
            public global::Microsoft.UI.Xaml.Media.Brush BadgeForeground
            {
                get
                {
                    return (global::Microsoft.UI.Xaml.Media.Brush)this.GetValue(BadgeForegroundProperty);
                }
                set
                {
                    this.SetValue(BadgeForegroundProperty, value);
                }
            }

            /// <summary>
            /// TextFontSize dependency property.
            /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextFontSizeProperty =
            global::Microsoft.UI.Xaml.DependencyProperty.Register(
                nameof(TextFontSize),
                typeof(global::System.Nullable<global::System.Double>),
                typeof(global::Valdarex.WinUI.Controls.SymbolBadge),
                new global::Microsoft.UI.Xaml.PropertyMetadata(null, OnTextFontSizeChanged)
            );

                /// <summary>
                /// Gets or sets the TextFontSize property.
                /// </summary>
            public global::System.Nullable<global::System.Double> TextFontSize
            {
                get
                {
                    return (global::System.Nullable<global::System.Double>)this.GetValue(TextFontSizeProperty);
                }
                set
                {
                    this.SetValue(TextFontSizeProperty, value);
                }
            }

            private static void OnTextFontSizeChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
            {
                global::Valdarex.WinUI.Controls.SymbolBadge badge = (global::Valdarex.WinUI.Controls.SymbolBadge)d;
                if (e.NewValue is global::System.Double fontSize)
                {
                    badge.TextBlockPart.FontSize = fontSize;
                }
            }
    };
}

#pragma warning restore 1591
