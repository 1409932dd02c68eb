/*
 * Builds the panel in code: a title, a content presenter for the form and a right-aligned button
 * row. Each dependency property's change callback pushes its value straight into the matching
 * child, so the children never read the properties themselves. IsOpen alone drives the panel's own
 * Visibility, and the panel starts collapsed. Confirm and cancel buttons do nothing of their own;
 * they only run the commands given to them.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A small form opened in place (a new brand, a new unit...): a title, the form's content and
/// confirm and cancel buttons. It shows only while <see cref="IsOpen"/>.
/// </summary>
public sealed partial class InlineFormPanel : UserControl
{
    /// <summary>
    /// A null title is shown as empty text.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(InlineFormPanel),
        new PropertyMetadata(string.Empty, (d, e) => ((InlineFormPanel)d)._title.Text = (string?)e.NewValue ?? string.Empty));

    /// <summary>
    /// Sets this control's Visibility directly, so any Visibility set from outside is overwritten
    /// the next time IsOpen changes.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(InlineFormPanel),
        new PropertyMetadata(false, (d, e) => ((InlineFormPanel)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    /// <summary>
    /// Whatever object is given, element or plain data, goes into the presenter unchanged; null
    /// empties it.
    /// </summary>
    public static readonly DependencyProperty FormContentProperty = DependencyProperty.Register(
        nameof(FormContent), typeof(object), typeof(InlineFormPanel),
        new PropertyMetadata(null, (d, e) => ((InlineFormPanel)d)._form.Content = e.NewValue));

    /// <summary>
    /// The label object goes into the button's Content as given, so an unset label leaves the
    /// button blank.
    /// </summary>
    public static readonly DependencyProperty ConfirmLabelProperty = DependencyProperty.Register(
        nameof(ConfirmLabel), typeof(string), typeof(InlineFormPanel),
        new PropertyMetadata(string.Empty, (d, e) => ((InlineFormPanel)d)._confirm.Content = e.NewValue));

    public static readonly DependencyProperty CancelLabelProperty = DependencyProperty.Register(
        nameof(CancelLabel), typeof(string), typeof(InlineFormPanel),
        new PropertyMetadata(string.Empty, (d, e) => ((InlineFormPanel)d)._cancel.Content = e.NewValue));

    /// <summary>
    /// Assigning the command to the button lets the button follow the command's CanExecute. A null
    /// command leaves the button with nothing to run.
    /// </summary>
    public static readonly DependencyProperty ConfirmCommandProperty = DependencyProperty.Register(
        nameof(ConfirmCommand), typeof(ICommand), typeof(InlineFormPanel),
        new PropertyMetadata(null, (d, e) => ((InlineFormPanel)d)._confirm.Command = (ICommand?)e.NewValue));

    public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register(
        nameof(CancelCommand), typeof(ICommand), typeof(InlineFormPanel),
        new PropertyMetadata(null, (d, e) => ((InlineFormPanel)d)._cancel.Command = (ICommand?)e.NewValue));

    private readonly TextBlock _title = new();
    private readonly ContentPresenter _form = new();
    private readonly Button _confirm = new();
    private readonly Button _cancel = new();

    public InlineFormPanel()
    {
        // Cancel is added before confirm, so confirm sits at the far right of the right-aligned
        // row.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_cancel);
        actions.Children.Add(_confirm);
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(_title);
        panel.Children.Add(_form);
        panel.Children.Add(actions);
        Content = panel;
        // IsOpen's callback doesn't run for its default false, so the panel must be collapsed here
        // or it would show before ever being opened.
        Visibility = Visibility.Collapsed;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? FormContent
    {
        get => GetValue(FormContentProperty);
        set => SetValue(FormContentProperty, value);
    }

    public string ConfirmLabel
    {
        get => (string)GetValue(ConfirmLabelProperty);
        set => SetValue(ConfirmLabelProperty, value);
    }

    public string CancelLabel
    {
        get => (string)GetValue(CancelLabelProperty);
        set => SetValue(CancelLabelProperty, value);
    }

    public ICommand? ConfirmCommand
    {
        get => (ICommand?)GetValue(ConfirmCommandProperty);
        set => SetValue(ConfirmCommandProperty, value);
    }

    public ICommand? CancelCommand
    {
        get => (ICommand?)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }
}
