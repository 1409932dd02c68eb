/*
 * Wraps an inner TextBox, TextBoxPart, in a user control with dependency properties for label,
 * text, multiline layout and styling, and tracks focus and a floating state. Changes to Text and
 * focus changes both end in UpdateIsFloating, which sets IsFloating to true when the box is
 * focused or holds text. The Effective methods take their inputs as arguments instead of reading
 * the control's properties, so each caller must pass the current values. When a nullable input is
 * null, these methods fall back to the application resources InputHeight, TextPrimaryBrush or
 * FontText.
 */
namespace Valdarex.WinUI.Controls
{
    public sealed partial class FormTextBox : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty LabelProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "Label", typeof(string), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(string.Empty)));
        /// <summary>
        /// The callback recomputes IsFloating on every change to Text, whether the change comes
        /// from a binding or from code. The default is an empty string, so with no focus IsFloating
        /// starts false, which matches its own default.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "Text", typeof(string), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(string.Empty), (global::Microsoft.UI.Xaml.PropertyChangedCallback)((d, _) =>
        {
            ((global::Valdarex.WinUI.Controls.FormTextBox)d).UpdateIsFloating();
        })));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsMultilineProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "IsMultiline", typeof(bool), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty MaxLengthProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "MaxLength", typeof(int), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(0)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty CharacterCasingProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "CharacterCasing", typeof(global::Microsoft.UI.Xaml.Controls.CharacterCasing), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(global::Microsoft.UI.Xaml.Controls.CharacterCasing.Normal)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty SelectAllOnFocusProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "SelectAllOnFocus", typeof(bool), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsReadOnlyProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "IsReadOnly", typeof(bool), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextForegroundProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "TextForeground", typeof(global::Microsoft.UI.Xaml.Media.Brush), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        /// <summary>
        /// A null default means no size was given, and EffectiveTextFontSize then uses the FontText
        /// resource.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextFontSizeProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "TextFontSize", typeof(double?), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        /// <summary>
        /// A null default means no height was given, and EffectiveHeight then picks the height from
        /// IsMultiline.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TextBoxHeightProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "TextBoxHeight", typeof(double?), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty PlaceholderTextProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "PlaceholderText", typeof(string), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(string.Empty)));
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty InputScopeProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "InputScope", typeof(global::Microsoft.UI.Xaml.Input.InputScope), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(null)));
        /// <summary>
        /// Read-only from outside because of the private setter; only UpdateIsFloating writes it,
        /// so it stays consistent with IsFocused and Text.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsFloatingProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "IsFloating", typeof(bool), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false)));
        /// <summary>
        /// Only TextBoxPart_FocusChanged writes this, so it reflects the inner TextBox's focus and
        /// not focus on the user control itself.
        /// </summary>
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsFocusedProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "IsFocused", typeof(bool), typeof(global::Valdarex.WinUI.Controls.FormTextBox), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false)));

        public FormTextBox()
        {
            // Must run first because it creates TextBoxPart, which InnerTextBox and the focus
            // handler use.
            this.InitializeComponent();
        }
        /// <summary>
        /// Gives callers direct access to the inner TextBox for anything the dependency properties
        /// here do not pass through.
        /// </summary>
        public global::Microsoft.UI.Xaml.Controls.TextBox InnerTextBox { get => this.TextBoxPart; }
        public string Label
        {
            get
            {
                return (string)this.GetValue(LabelProperty);
            }
            set
            {
                this.SetValue(LabelProperty, value);
            }
        }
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
        public bool IsMultiline
        {
            get
            {
                return (bool)this.GetValue(IsMultilineProperty);
            }
            set
            {
                this.SetValue(IsMultilineProperty, value);
            }
        }
        public int MaxLength
        {
            get
            {
                return (int)this.GetValue(MaxLengthProperty);
            }
            set
            {
                this.SetValue(MaxLengthProperty, value);
            }
        }
        public global::Microsoft.UI.Xaml.Controls.CharacterCasing CharacterCasing
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Controls.CharacterCasing)this.GetValue(CharacterCasingProperty);
            }
            set
            {
                this.SetValue(CharacterCasingProperty, value);
            }
        }
        public bool SelectAllOnFocus
        {
            get
            {
                return (bool)this.GetValue(SelectAllOnFocusProperty);
            }
            set
            {
                this.SetValue(SelectAllOnFocusProperty, value);
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return (bool)this.GetValue(IsReadOnlyProperty);
            }
            set
            {
                this.SetValue(IsReadOnlyProperty, value);
            }
        }
        public global::Microsoft.UI.Xaml.Media.Brush TextForeground
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Media.Brush)this.GetValue(TextForegroundProperty);
            }
            set
            {
                this.SetValue(TextForegroundProperty, value);
            }
        }
        public double? TextFontSize
        {
            get
            {
                return (double?)this.GetValue(TextFontSizeProperty);
            }
            set
            {
                this.SetValue(TextFontSizeProperty, value);
            }
        }
        public double? TextBoxHeight
        {
            get
            {
                return (double?)this.GetValue(TextBoxHeightProperty);
            }
            set
            {
                this.SetValue(TextBoxHeightProperty, value);
            }
        }
        public string PlaceholderText
        {
            get
            {
                return (string)this.GetValue(PlaceholderTextProperty);
            }
            set
            {
                this.SetValue(PlaceholderTextProperty, value);
            }
        }
        public global::Microsoft.UI.Xaml.Input.InputScope InputScope
        {
            get
            {
                return (global::Microsoft.UI.Xaml.Input.InputScope)this.GetValue(InputScopeProperty);
            }
            set
            {
                this.SetValue(InputScopeProperty, value);
            }
        }
        /// <summary>
        /// A plain computed property with no change notification, recomputed from Label on each
        /// read; a null or empty label gives false.
        /// </summary>
        public bool HasLabel { get => !string.IsNullOrEmpty(this.Label); }
        public bool IsFloating
        {
            get
            {
                return (bool)this.GetValue(IsFloatingProperty);
            }
            private set
            {
                this.SetValue(IsFloatingProperty, value);
            }
        }
        public bool IsFocused
        {
            get
            {
                return (bool)this.GetValue(IsFocusedProperty);
            }
            private set
            {
                this.SetValue(IsFocusedProperty, value);
            }
        }

        /// <summary>
        /// One handler serves both gaining and losing focus, since it reads FocusState instead of
        /// relying on which event fired. The order matters: IsFocused is set first because both the
        /// SelectAll check and UpdateIsFloating read it.
        /// </summary>
        private void TextBoxPart_FocusChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Pointer, Keyboard and Programmatic focus states all count as focused; only Unfocused
            // clears the flag.
            this.IsFocused = this.TextBoxPart.FocusState != global::Microsoft.UI.Xaml.FocusState.Unfocused;
            // Text is selected only when focus arrives with SelectAllOnFocus set; losing focus
            // leaves the selection as it is.
            if (this.IsFocused && this.SelectAllOnFocus)
            {
                this.TextBoxPart.SelectAll();
            }
            this.UpdateIsFloating();
        }
        /// <summary>
        /// For example, empty text and no focus gives false, focusing the empty box gives true, and
        /// text "a" with focus gone still gives true. A null Text counts as empty.
        /// </summary>
        private void UpdateIsFloating()
        {
            this.IsFloating = this.IsFocused || !string.IsNullOrEmpty(this.Text);
        }
        /// <summary>
        /// An explicit textBoxHeight always wins, even for multiline. With null, multiline returns
        /// NaN, which XAML treats as automatic height, and single-line reads InputHeight, which
        /// must be stored as a double or the cast throws.
        /// </summary>
        public double EffectiveHeight(bool isMultiline, double? textBoxHeight)
        {
            return textBoxHeight ?? (isMultiline
                ? double.NaN
                : (double)global::Microsoft.UI.Xaml.Application.Current.Resources["InputHeight"]);
        }
        /// <summary>
        /// Multiline boxes get a floor of 80 so they keep room for several lines even when the
        /// height is automatic; single-line boxes get no floor.
        /// </summary>
        public double EffectiveMinHeight(bool isMultiline)
        {
            return isMultiline ? 80 : 0;
        }
        /// <summary>
        /// Only multiline mode wraps text; single-line text stays on one line and scrolls
        /// horizontally.
        /// </summary>
        public global::Microsoft.UI.Xaml.TextWrapping EffectiveWrapping(bool isMultiline)
        {
            return isMultiline ? global::Microsoft.UI.Xaml.TextWrapping.Wrap : global::Microsoft.UI.Xaml.TextWrapping.NoWrap;
        }
        /// <summary>
        /// Multiline stretches the content over the full height. Single-line content sits at the
        /// top when there is a label, matching the 21 top padding in EffectivePadding, and is
        /// centered otherwise.
        /// </summary>
        public global::Microsoft.UI.Xaml.VerticalAlignment EffectiveContentAlignment(bool isMultiline, bool hasLabel)
        {
            return isMultiline
                ? global::Microsoft.UI.Xaml.VerticalAlignment.Stretch
                : (hasLabel ? global::Microsoft.UI.Xaml.VerticalAlignment.Top : global::Microsoft.UI.Xaml.VerticalAlignment.Center);
        }
        /// <summary>
        /// The parameter order is hasLabel then isMultiline, the reverse of
        /// EffectiveContentAlignment. Thickness runs left, top, right, bottom, with 14 on both
        /// sides in every case. For example, a labelled single-line box gets (14, 21, 14, 3), and
        /// an unlabelled single-line box gets (14, 0, 14, 0), so vertical centering places its
        /// text.
        /// </summary>
        public global::Microsoft.UI.Xaml.Thickness EffectivePadding(bool hasLabel, bool isMultiline)
        {
            return hasLabel
                ? (isMultiline
                    ? new global::Microsoft.UI.Xaml.Thickness(14, 21, 14, 10)
                    : new global::Microsoft.UI.Xaml.Thickness(14, 21, 14, 3))
                : (isMultiline
                    ? new global::Microsoft.UI.Xaml.Thickness(14, 12, 14, 12)
                    : new global::Microsoft.UI.Xaml.Thickness(14, 0, 14, 0));
        }
        /// <summary>
        /// A null brush falls back to the TextPrimaryBrush resource, so clearing TextForeground
        /// returns the text to the default color.
        /// </summary>
        public global::Microsoft.UI.Xaml.Media.Brush EffectiveTextForeground(global::Microsoft.UI.Xaml.Media.Brush textForeground)
        {
            return textForeground ?? (global::Microsoft.UI.Xaml.Media.Brush)global::Microsoft.UI.Xaml.Application.Current.Resources["TextPrimaryBrush"];
        }
        /// <summary>
        /// A null size falls back to the FontText resource, which must be stored as a double for
        /// the cast to succeed.
        /// </summary>
        public double EffectiveTextFontSize(double? textFontSize)
        {
            return textFontSize ?? (double)global::Microsoft.UI.Xaml.Application.Current.Resources["FontText"];
        }
    }
}
