namespace Valdarex.WinUI.Controls
{
    public sealed partial class DialogActionRow : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public DialogActionRow()
        {
            InitializeComponent();
            ApplyFill();
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty FillWidthProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "FillWidth", typeof(global::System.Boolean), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata((bool)(true), (global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs _) => ((global::Valdarex.WinUI.Controls.DialogActionRow)d).ApplyFill()));

        public bool FillWidth
        {
            get => (bool)GetValue(FillWidthProperty);
            set => SetValue(FillWidthProperty, value);
        }

        private void ApplyFill()
        {
            if (FillWidth)
            {
                CancelButtonPart.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
                ConfirmButtonPart.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
                CancelButtonPart.Margin = new global::Microsoft.UI.Xaml.Thickness(0, 0, 4, 0);
                ConfirmButtonPart.Margin = new global::Microsoft.UI.Xaml.Thickness(4, 0, 0, 0);
            }
            else
            {
                CancelButtonPart.ClearValue(global::Microsoft.UI.Xaml.FrameworkElement.HorizontalAlignmentProperty);
                ConfirmButtonPart.ClearValue(global::Microsoft.UI.Xaml.FrameworkElement.HorizontalAlignmentProperty);
                CancelButtonPart.Margin = new global::Microsoft.UI.Xaml.Thickness(0, 0, 8, 0);
                ConfirmButtonPart.ClearValue(global::Microsoft.UI.Xaml.FrameworkElement.MarginProperty);
            }
        }
        public static readonly global::Microsoft.UI.Xaml.DependencyProperty CancelCommandProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "CancelCommand", typeof(global::System.Windows.Input.ICommand), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata(default));

        public global::System.Windows.Input.ICommand CancelCommand
        {
            get => (global::System.Windows.Input.ICommand)GetValue(CancelCommandProperty);
            set => SetValue(CancelCommandProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ConfirmCommandProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "ConfirmCommand", typeof(global::System.Windows.Input.ICommand), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata(default));

        public global::System.Windows.Input.ICommand ConfirmCommand
        {
            get => (global::System.Windows.Input.ICommand)GetValue(ConfirmCommandProperty);
            set => SetValue(ConfirmCommandProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty CancelLabelProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "CancelLabel", typeof(global::System.String), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(string.Empty)));

        public string CancelLabel
        {
            get => (string)GetValue(CancelLabelProperty);
            set => SetValue(CancelLabelProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ConfirmLabelProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "ConfirmLabel", typeof(global::System.String), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(string.Empty)));

        public string ConfirmLabel
        {
            get => (string)GetValue(ConfirmLabelProperty);
            set => SetValue(ConfirmLabelProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsConfirmEnabledProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "IsConfirmEnabled", typeof(global::System.Boolean), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(true)));

        public bool IsConfirmEnabled
        {
            get => (bool)GetValue(IsConfirmEnabledProperty);
            set => SetValue(IsConfirmEnabledProperty, value);
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsDangerProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            "IsDanger", typeof(global::System.Boolean), typeof(global::Valdarex.WinUI.Controls.DialogActionRow), new global::Microsoft.UI.Xaml.PropertyMetadata((object)(false)));

        public bool IsDanger
        {
            get => (bool)GetValue(IsDangerProperty);
            set => SetValue(IsDangerProperty, value);
        }
        public global::Microsoft.UI.Xaml.Style ConfirmButtonStyle(bool isDanger) => (global::Microsoft.UI.Xaml.Style)global::Microsoft.UI.Xaml.Application.Current.Resources[isDanger ? "DangerButtonStyle" : "PrimaryButtonStyle"];
        public void FocusConfirmButton() => ConfirmButtonPart.Focus(global::Microsoft.UI.Xaml.FocusState.Programmatic);
    }
}
