/*
 * Code-behind that, once loaded, puts keyboard focus in the first text box and lets Enter in
 * either text box run the DataContext's ConfirmCommand.
 */
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using VirtualKey = Windows.System.VirtualKey;

namespace Valdarex.WinUI.Views;

public sealed partial class SimpleNameDialogView : UserControl
{
    public SimpleNameDialogView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            NameTextBox.InnerTextBox.Focus(FocusState.Programmatic);
        };

        // Allow Enter key to confirm
        NameTextBox.InnerTextBox.KeyDown += OnKeyDown;
        SecondaryTextBox.InnerTextBox.KeyDown += OnKeyDown;
    }

    /// <summary>
    /// ConfirmCommand is looked up by reflection, so any DataContext with such a property works; if
    /// the property is missing or null, or CanExecute returns false, Enter stays handled but
    /// nothing runs.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;

        // Simulate clicking the primary button
        if (DataContext?.GetType().GetProperty("ConfirmCommand")?.GetValue(DataContext) is System.Windows.Input.ICommand cmd && cmd.CanExecute(null))
            cmd.Execute(null);
    }
}
