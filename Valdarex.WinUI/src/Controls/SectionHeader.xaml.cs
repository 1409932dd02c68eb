/*
 * Holds a section header's title and the settings of its action button as dependency properties
 * for the control's markup. ActionVisibility decides from the arguments it is given whether the
 * action shows. That needs both a command and non-empty action text.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A section's title row, with an optional action button on the right (shown when it has a command and a text).
/// </summary>
public sealed partial class SectionHeader : UserControl
{
    /// <summary>
    /// Loads the control's markup. The properties below keep their registered defaults until set.
    /// </summary>
    public SectionHeader() => InitializeComponent();

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SectionHeader), new PropertyMetadata(string.Empty));

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(SectionHeader), new PropertyMetadata(string.Empty));

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(SectionHeader), new PropertyMetadata(null));

    /// <summary>
    /// Defaults to true, so the action is enabled unless a caller sets this to false.
    /// </summary>
    public bool ActionEnabled
    {
        get => (bool)GetValue(ActionEnabledProperty);
        set => SetValue(ActionEnabledProperty, value);
    }

    public static readonly DependencyProperty ActionEnabledProperty =
        DependencyProperty.Register(nameof(ActionEnabled), typeof(bool), typeof(SectionHeader), new PropertyMetadata(true));

    public string? ActionToolTip
    {
        get => (string?)GetValue(ActionToolTipProperty);
        set => SetValue(ActionToolTipProperty, value);
    }

    /// <summary>
    /// Defaults to null, meaning the action has no tooltip text until one is set.
    /// </summary>
    public static readonly DependencyProperty ActionToolTipProperty =
        DependencyProperty.Register(nameof(ActionToolTip), typeof(string), typeof(SectionHeader), new PropertyMetadata(null));

    /// <summary>Puts a plus before the action text.</summary>
    public bool ShowAddIcon
    {
        get => (bool)GetValue(ShowAddIconProperty);
        set => SetValue(ShowAddIconProperty, value);
    }

    public static readonly DependencyProperty ShowAddIconProperty =
        DependencyProperty.Register(nameof(ShowAddIcon), typeof(bool), typeof(SectionHeader), new PropertyMetadata(false));

    /// <summary>
    /// Both conditions must hold. A command with empty text gives false, and text with a null
    /// command gives false. Only a non-null command with non-empty text gives true. The result goes
    /// to VisibilityHelpers.BoolToVisibility.
    /// </summary>
    public Visibility ActionVisibility(ICommand? command, string text) =>
        VisibilityHelpers.BoolToVisibility(command is not null && !string.IsNullOrEmpty(text));
}
