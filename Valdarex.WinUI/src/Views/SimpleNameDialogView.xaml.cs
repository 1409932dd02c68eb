/*
 * Puts focus in the name field on load and turns Enter in either text field into the data
 * context's confirm command.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Windows.Input;
using Windows.System;

namespace Valdarex.WinUI.Views;

public sealed partial class SimpleNameDialogView : UserControl
{
    public SimpleNameDialogView()
    {
        InitializeComponent();
        Loaded += (_, _) => NameTextBox.InnerTextBox.Focus(FocusState.Programmatic);

        NameTextBox.InnerTextBox.KeyDown += OnKeyDown;
        SecondaryTextBox.InnerTextBox.KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            // Found by name via reflection; a missing, non-ICommand or disabled command makes
            // Enter do nothing.
            if (DataContext?.GetType().GetProperty("ConfirmCommand")?.GetValue(DataContext) is ICommand cmd && cmd.CanExecute(null))
                cmd.Execute(null);
        }
    }
}
