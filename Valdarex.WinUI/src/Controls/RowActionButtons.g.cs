#pragma warning disable 1591

namespace Valdarex.WinUI.Controls
{
    public sealed partial class RowActionButtons : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// Reusable trailing action cluster for row-level CRUD commands.
        /// </summary>
        public RowActionButtons()
        {
            InitializeComponent();
        }

        public global::System.Windows.Input.ICommand? EditCommand
        {
            get
            {
                return (global::System.Windows.Input.ICommand?)(this.GetValue(EditCommandProperty));
            }
            set
            {
                this.SetValue(EditCommandProperty, value);
            }
        }

        public global::System.Windows.Input.ICommand? ViewCommand
        {
            get
            {
                return (global::System.Windows.Input.ICommand?)(this.GetValue(ViewCommandProperty));
            }
            set
            {
                this.SetValue(ViewCommandProperty, value);
            }
        }

        /// <summary>
        /// Command invoked by the inline delete button when it is visible.
        /// Set ShowInlineDelete when page policy allows delete operations.
        /// </summary>
        public global::System.Windows.Input.ICommand? DeleteCommand
        {
            get
            {
                return (global::System.Windows.Input.ICommand?)(this.GetValue(DeleteCommandProperty));
            }
            set
            {
                this.SetValue(DeleteCommandProperty, value);
            }
        }

        public global::System.Object? CommandParameter
        {
            get
            {
                return (global::System.Object?)(this.GetValue(CommandParameterProperty));
            }
            set
            {
                this.SetValue(CommandParameterProperty, value);
            }
        }

        public global::System.Boolean ShowEdit
        {
            get
            {
                return (global::System.Boolean)(this.GetValue(ShowEditProperty));
            }
            set
            {
                this.SetValue(ShowEditProperty, value);
            }
        }

        /// <summary>
        /// Controls whether delete is offered through the overflow menu; it is passed on
        /// in RowOverflowContext and also makes the overflow menu visible.
        /// </summary>
        public global::System.Boolean ShowDelete
        {
            get
            {
                return (global::System.Boolean)(this.GetValue(ShowDeleteProperty));
            }
            set
            {
                this.SetValue(ShowDeleteProperty, value);
            }
        }

        public global::System.Object? OverflowContent
        {
            get
            {
                return (global::System.Object?)(this.GetValue(OverflowContentProperty));
            }
            set
            {
                this.SetValue(OverflowContentProperty, value);
            }
        }

        /// <summary>
        /// Associated page used by page-specific overflow actions.
        /// </summary>
        public global::System.Object? Page
        {
            get
            {
                return (global::System.Object?)(this.GetValue(PageProperty));
            }
            set
            {
                this.SetValue(PageProperty, value);
            }
        }

        /// <summary>
        /// Context handed to the overflow menu for the current row and page.
        /// </summary>
        public global::Valdarex.WinUI.Controls.RowOverflowContext? OverflowContext
        {
            get
            {
                return (global::Valdarex.WinUI.Controls.RowOverflowContext?)(this.GetValue(OverflowContextProperty));
            }
            private set
            {
                this.SetValue(OverflowContextProperty, value);
            }
        }

        /// <summary>
        /// Rebuilds the overflow menu context from the current property values.
        /// </summary>
        private void UpdateOverflowContext()
        {
            OverflowContext = new global::Valdarex.WinUI.Controls.RowOverflowContext(
                Page,
                CommandParameter,
                OverflowContent,
                DeleteCommand,
                ShowDelete);
        }

        /// <summary>
        /// Extra page-specific content shown alongside the standard actions.
        /// </summary>
        public global::System.Object? TrailingContent
        {
            get
            {
                return (global::System.Object?)(this.GetValue(TrailingContentProperty));
            }
            set
            {
                this.SetValue(TrailingContentProperty, value);
            }
        }

        /// <summary>
        /// Set true only when the current page should show the inline delete button.
        /// </summary>
        public global::System.Boolean ShowInlineDelete
        {
            get
            {
                return (global::System.Boolean)(this.GetValue(ShowInlineDeleteProperty));
            }
            set
            {
                this.SetValue(ShowInlineDeleteProperty, value);
            }
        }

        public global::System.Boolean ShowOverflow
        {
            get
            {
                return (global::System.Boolean)(this.GetValue(ShowOverflowProperty));
            }
            set
            {
                this.SetValue(ShowOverflowProperty, value);
            }
        }

        public global::Microsoft.UI.Xaml.Visibility ToVisibility(global::System.Boolean value)
        {
            return value
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        public global::Microsoft.UI.Xaml.Visibility ToVisibility(global::System.Windows.Input.ICommand? command)
        {
            return command != null
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        public global::Microsoft.UI.Xaml.Visibility OverflowVisibility(global::System.Boolean showDelete, global::System.Boolean showOverflow)
        {
            return (showDelete | showOverflow)
                ? global::Microsoft.UI.Xaml.Visibility.Visible
                : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private static void DeleteCommandPropertyChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            ((global::Valdarex.WinUI.Controls.RowActionButtons)d).UpdateOverflowContext();
        }

        private static void CommandParameterPropertyChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            ((global::Valdarex.WinUI.Controls.RowActionButtons)d).UpdateOverflowContext();
        }

        private static void ShowDeletePropertyChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            ((global::Valdarex.WinUI.Controls.RowActionButtons)d).UpdateOverflowContext();
        }

        private static void OverflowContentPropertyChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            ((global::Valdarex.WinUI.Controls.RowActionButtons)d).UpdateOverflowContext();
        }

        private static void PagePropertyChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e)
        {
            ((global::Valdarex.WinUI.Controls.RowActionButtons)d).UpdateOverflowContext();
        }

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty EditCommandProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(EditCommand),
            typeof(global::System.Windows.Input.ICommand),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::System.Windows.Input.ICommand)));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ViewCommandProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ViewCommand),
            typeof(global::System.Windows.Input.ICommand),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::System.Windows.Input.ICommand)));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty DeleteCommandProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(DeleteCommand),
            typeof(global::System.Windows.Input.ICommand),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(
                default(global::System.Windows.Input.ICommand),
                DeleteCommandPropertyChanged));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty CommandParameterProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(CommandParameter),
            typeof(global::System.Object),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(
                default(global::System.Object),
                CommandParameterPropertyChanged));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ShowEditProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ShowEdit),
            typeof(global::System.Boolean),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(true));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ShowDeleteProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ShowDelete),
            typeof(global::System.Boolean),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(
                true,
                ShowDeletePropertyChanged));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty OverflowContentProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(OverflowContent),
            typeof(global::System.Object),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(
                default(global::System.Object),
                OverflowContentPropertyChanged));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty PageProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(Page),
            typeof(global::System.Object),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(
                default(global::System.Object),
                PagePropertyChanged));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty OverflowContextProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(OverflowContext),
            typeof(global::Valdarex.WinUI.Controls.RowOverflowContext),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::Valdarex.WinUI.Controls.RowOverflowContext)));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty TrailingContentProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(TrailingContent),
            typeof(global::System.Object),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(default(global::System.Object)));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ShowInlineDeleteProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ShowInlineDelete),
            typeof(global::System.Boolean),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(false));

        public static readonly global::Microsoft.UI.Xaml.DependencyProperty ShowOverflowProperty = global::Microsoft.UI.Xaml.DependencyProperty.Register(
            nameof(ShowOverflow),
            typeof(global::System.Boolean),
            typeof(global::Valdarex.WinUI.Controls.RowActionButtons),
            new global::Microsoft.UI.Xaml.PropertyMetadata(false));
    }
}

#pragma warning restore 1591
