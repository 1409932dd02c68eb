/*
 * Connects the title-bar search TextBox, the drop-down Popup and its ListView to a
 * GlobalSearchViewModel in both directions. Typing, arrow, Enter and Escape keys, clicks, focus
 * and light-dismiss are passed into the view model, and its change notifications are moved to the
 * UI thread and written back into the text, the selection and the popup. Nothing works until
 * Attach is called, because every handler returns early while no view model is set. UpdatePopup
 * recomputes the status line, the list and the popup together, and hands focus back to the box
 * through the Opened handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Views.Search;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Valdarex.WinUI.Shell;

/// <summary>
/// The global search box in the title bar. XAML owns the layout and draws the dropdown
/// inline; this code adapts <see cref="GlobalSearchViewModel"/> — the framework-neutral view
/// model — to events the WinUI controls raise and properties they expose.
/// </summary>
/// <remarks>
/// TextBox text synchronization is
/// guarded by <see cref="_syncing"/> because assigning <c>Text</c> or <c>SelectedIndex</c>
/// programmatically raises the same change events a user edit does.
/// </remarks>
public sealed partial class GlobalSearchBox : UserControl
{
    /// <summary>
    /// Null until Attach, so every handler below checks it first.
    /// </summary>
    private GlobalSearchViewModel? _vm;
    private bool _syncing;
    /// <summary>
    /// Set by UpdatePopup just before it opens the popup and consumed by the Opened handler, so
    /// only an open that began while the box had focus gives focus back.
    /// </summary>
    private bool _keepFocusOnOpen;

    private void ReturnFocusToInput()
    {
        // Does nothing when the popup has closed or the box still has focus, so it can safely run
        // more than once.
        if (Results.IsOpen && Input.FocusState == FocusState.Unfocused)
            Input.Focus(FocusState.Programmatic);
    }
    public GlobalSearchBox()
    {
        InitializeComponent();

        Results.Opened += (_, _) =>
        {
            if (!_keepFocusOnOpen) return;
            _keepFocusOnOpen = false;
            ReturnFocusToInput();
            // Focus is returned now and again once the dispatcher queue runs, so focus taken later
            // in the same pass is still taken back.
            DispatcherQueue.TryEnqueue(ReturnFocusToInput);
        };
    }

    // ── markup helpers (bound with a function namespace) ──

    public static Visibility When(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Used for Trailing and Subtitle, so a null or empty value collapses its TextBlock instead of
    /// leaving an empty line.
    /// </summary>
    public static Visibility WhenText(string? text) =>
        string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    // Exposed for UI tests.
    internal TextBox InputBox => Input;
    internal ListView ResultsListView => ResultsList;
    internal Popup Results => ResultsPopup;

    // ── binding ──

    public void Attach(GlobalSearchViewModel vm)
    {
        // Unhooks the previous view model so that, after a second Attach, it no longer drives
        // these controls.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelChanged;

        _vm = vm;
        DataContext = vm;
        Input.PlaceholderText = vm.Placeholder;
        // PlaceholderText is rendered only as a visual placeholder; AutomationProperties.Name
        // is what UI Automation uses, so set both.
        AutomationProperties.SetName(Input, vm.Placeholder);
        // The list shows the view model's own Rows collection, so ListView indices and the view
        // model's SelectedIndex refer to the same rows.
        ResultsList.ItemsSource = vm.Rows;
        vm.PropertyChanged += OnViewModelChanged;
    }

    public void FocusInput()
    {
        Input.Focus(FocusState.Keyboard);
        // Selecting all lets the next keystroke replace the previous query.
        Input.SelectAll();
    }

    // ── view model → controls ──

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null) return;

        // View models notify from whatever thread did the work; the controls are UI-thread
        // only, so hop across before touching them.
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(GlobalSearchViewModel.Text):
                    // Skipping equal text means the view model's echo of a user edit does not
                    // rewrite the box while the user is typing in it.
                    if (Input.Text != _vm.Text)
                    {
                        _syncing = true;
                        try { Input.Text = _vm.Text; } finally { _syncing = false; }
                    }
                    break;

                case nameof(GlobalSearchViewModel.SelectedIndex):
                    if (ResultsList.SelectedIndex != _vm.SelectedIndex)
                    {
                        _syncing = true;
                        try { ResultsList.SelectedIndex = _vm.SelectedIndex; }
                        finally { _syncing = false; }
                        // An index of -1, meaning no selection, or one past the end is not
                        // scrolled to.
                        if (_vm.SelectedIndex >= 0 && _vm.SelectedIndex < _vm.Rows.Count)
                            ResultsList.ScrollIntoView(_vm.Rows[_vm.SelectedIndex]);
                    }
                    break;

                case nameof(GlobalSearchViewModel.IsOpen):
                case nameof(GlobalSearchViewModel.IsLoading):
                case nameof(GlobalSearchViewModel.HasNoResults):
                case nameof(GlobalSearchViewModel.StatusText):
                case nameof(GlobalSearchViewModel.HasRows):
                    UpdatePopup();
                    break;
            }
        });
    }

    private void UpdatePopup()
    {
        if (_vm is null) return;

        // For example, while loading with no rows yet, the loading line shows; once rows arrive
        // the line hides and only the list shows; a finished search with no hits shows StatusText.
        var showStatus = (_vm.IsLoading && !_vm.HasRows) || _vm.HasNoResults;
        StatusLine.Text = _vm.HasNoResults
            ? _vm.StatusText
            : StrExtension.Localization?.Get("Str_Search_Loading") ?? string.Empty;
        StatusLine.Visibility = showStatus ? Visibility.Visible : Visibility.Collapsed;
        ResultsList.Visibility = _vm.HasRows ? Visibility.Visible : Visibility.Collapsed;

        // Keep the panel at least as wide as the search box.
        ResultsPanel.Width = Math.Max(Root.ActualWidth, 380);

        // The popup stays closed while IsOpen is false, and also when there is neither a row nor a
        // status line to show.
        var show = _vm.IsOpen && (_vm.HasRows || showStatus);
        if (show && !ResultsPopup.IsOpen)
        {
            // Opening the popup steals keyboard focus, so we have to give it back. But
            // returning focus here, synchronously, would undo the steal itself and never
            // bring the popup up: the focus event arrives before the popup's own open
            // handling, which then sees the "stale" focus state and closes it right away.
            // Remember that this open happened with focus in the box and let Opened — which
            // fires only after the popup is genuinely up — do the return.
            _keepFocusOnOpen = Input.FocusState != FocusState.Unfocused;
        }
        ResultsPopup.IsOpen = show;
    }

    // ── controls → view model ──

    private void OnInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignores the TextChanged that the view model's own write into the box raises.
        if (_syncing || _vm is null) return;
        _vm.Text = Input.Text;
    }

    private void OnInputGotFocus(object sender, RoutedEventArgs e)
    {
        // Reopen when there is something to show.
        if (_vm is { Text.Length: > 0, HasRows: true })
            _vm.IsOpen = true;
    }

    private async void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_vm is null) return;

        switch (e.Key)
        {
            case VirtualKey.Down:
                // Selection movement happens in the view model; marking the key handled stops it
                // from routing any further.
                _vm.MoveSelection(1);
                e.Handled = true;
                break;

            case VirtualKey.Up:
                _vm.MoveSelection(-1);
                e.Handled = true;
                break;

            case VirtualKey.Enter:
                // Handled is set before the await because the key event has finished routing by
                // the time the awaited call returns.
                e.Handled = true;
                await _vm.SubmitAsync();
                break;

            case VirtualKey.Escape:
                _vm.Dismiss();
                e.Handled = true;
                break;
        }
    }

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;

        // Only selectable rows reach the view model; a cleared selection, where SelectedItem is
        // null, is ignored.
        if (ResultsList.SelectedItem is SearchRow { IsSelectable: true })
        {
            _vm.SelectedIndex = ResultsList.SelectedIndex;
        }
        else if (ResultsList.SelectedItem is not null)
        {
            // A header arrived as selected; step back to the real selection.
            ResultsList.SelectedIndex = _vm.SelectedIndex;
        }
    }

    private async void OnItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on headers and other rows that cannot be selected are ignored; the clicked row
        // itself is passed rather than an index.
        if (_vm is not null && e.ClickedItem is SearchRow { IsSelectable: true } row)
            await _vm.OpenAsync(row);
    }

    // Clicking elsewhere light-dismisses the popup; fall the view model back to its idle
    // state so the next focus does not resurrect a stale dropdown.
    private void OnPopupClosed(object? sender, object e)
    {
        // When the view model closed the popup itself, IsOpen is already false and it is not set
        // again.
        if (_vm is { IsOpen: true })
            _vm.IsOpen = false;
    }
}
