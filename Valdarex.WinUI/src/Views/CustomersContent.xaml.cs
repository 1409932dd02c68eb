/*
 * Hooks each ItemsRepeater row's action buttons to the view model's edit and delete commands as
 * the row is prepared, and gives templates small display helpers. The view model is read from
 * DataContext on each access, so bindings are refreshed whenever it changes.
 */
using System.Globalization;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views
{
    public sealed partial class CustomersContent : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public CustomersContent()
        {
            InitializeComponent();
            // Rows can be recycled, so commands are assigned again each time a row is prepared.
            Table.RowElementPrepared += Table_RowElementPrepared;
            // ViewModel is computed from DataContext rather than raised as a change, so x:Bind
            // must re-evaluate explicitly.
            DataContextChanged += (_, _) => Bindings.Update();
        }

        /// <summary>
        /// Null when DataContext is unset or another type; row buttons then receive null commands.
        /// </summary>
        public global::Valdarex.Ui.Core.Views.Customers.CustomersViewModel ViewModel => base.DataContext as global::Valdarex.Ui.Core.Views.Customers.CustomersViewModel;

        private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
        {
            // Only rows whose root is a Border wrapping a Grid are wired.
            if (args.Element is not Border { Child: Grid rowGrid })
            {
                return;
            }

            var actionButtons = FindRowActionButtons(rowGrid);
            if (actionButtons is not null)
            {
                actionButtons.Page = ViewModel;
                actionButtons.EditCommand = ViewModel?.EditCustomerCommand;
                actionButtons.DeleteCommand = ViewModel?.DeleteCustomerCommand;
            }
        }

        private static RowActionButtons FindRowActionButtons(Grid rowGrid)
        {
            // Only direct children are searched, and the first match wins.
            foreach (var child in rowGrid.Children)
            {
                if (child is RowActionButtons actionButtons)
                {
                    return actionButtons;
                }
            }

            return null;
        }

        // Display helper for {x:Bind} calls from {DataTemplate}s.
        public static string DisplayOrEmpty(string value) => value ?? string.Empty;

        /// <summary>
        /// The inactive chip shows only when active is false.
        /// </summary>
        public static global::Microsoft.UI.Xaml.Visibility InactiveChipVisibility(bool active)
            => active ? global::Microsoft.UI.Xaml.Visibility.Collapsed : global::Microsoft.UI.Xaml.Visibility.Visible;

        public string FormatCount(int count) => count.ToString(CultureInfo.CurrentCulture);
    }
}
