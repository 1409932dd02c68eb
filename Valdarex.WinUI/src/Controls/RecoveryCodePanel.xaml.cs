/*
 * User control that exposes a code string, a saved flag and a copy command as dependency
 * properties so a page can bind them. The saved flag also follows a check box inside the control
 * through a routed event handler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Windows.Input;

namespace Valdarex.WinUI.Controls;

public sealed partial class RecoveryCodePanel : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so an unset panel reads back "" rather than null.
    /// </summary>
    public static readonly DependencyProperty CodeProperty =
        DependencyProperty.Register(nameof(Code), typeof(string), typeof(RecoveryCodePanel),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SavedProperty =
        DependencyProperty.Register(nameof(Saved), typeof(bool), typeof(RecoveryCodePanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CopyCommandProperty =
        DependencyProperty.Register(nameof(CopyCommand), typeof(ICommand), typeof(RecoveryCodePanel),
            new PropertyMetadata(null));

    public RecoveryCodePanel() => InitializeComponent();

    public string Code
    {
        get => (string)GetValue(CodeProperty);
        set => SetValue(CodeProperty, value);
    }

    public bool Saved
    {
        get => (bool)GetValue(SavedProperty);
        set => SetValue(SavedProperty, value);
    }

    /// <summary>
    /// Defaults to null, so anything invoking it must check for a missing command first.
    /// </summary>
    public ICommand? CopyCommand
    {
        get => (ICommand?)GetValue(CopyCommandProperty);
        set => SetValue(CopyCommandProperty, value);
    }

    /// <summary>
    /// IsChecked is a nullable bool, so both unchecked and indeterminate (null) leave Saved false.
    /// </summary>
    private void OnSavedChanged(object sender, RoutedEventArgs e)
        => Saved = SavedBox.IsChecked == true;
}
