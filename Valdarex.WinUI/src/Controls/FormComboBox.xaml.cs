using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Linq;

namespace Valdarex.WinUI.Controls;

/// <summary>A floating-label, form-styled dropdown. With <see cref="IsSearchable"/> it becomes a search-in-a-box ComboBox: a field whose text the list follows.</summary>
    public sealed partial class FormComboBox : UserControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(FormComboBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(FormComboBox), new PropertyMetadata(null,
                (d, _) => ((FormComboBox)d).OnItemsSourceChanged()));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(FormComboBox), new PropertyMetadata(null,
                (d, e) =>
                {
                    var box = (FormComboBox)d;
                    if (e.NewValue == null && e.OldValue is { } old && !box._resolvingSelection &&
                        box.EnumerateItems().Any(i => ReferenceEquals(i, old)))
                        box._wantedKey = null;
                    box.OnSelectedItemChanged();
                }));

        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(FormComboBox), new PropertyMetadata(null,
                (d, _) => ((FormComboBox)d).OnSelectedValueChanged()));

        public static readonly DependencyProperty SelectedValuePathProperty =
            DependencyProperty.Register(nameof(SelectedValuePath), typeof(string), typeof(FormComboBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(FormComboBox), new PropertyMetadata(string.Empty,
                (d, _) => ((FormComboBox)d).UpdateSuggestionTemplates()));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(FormComboBox), new PropertyMetadata(null,
                (d, _) => ((FormComboBox)d).UpdateSuggestionTemplates()));

        public static readonly DependencyProperty ItemContainerStyleProperty =
            DependencyProperty.Register(nameof(ItemContainerStyle), typeof(Style), typeof(FormComboBox), new PropertyMetadata(null));

        public static readonly DependencyProperty AddCommandProperty =
            DependencyProperty.Register(nameof(AddCommand), typeof(ICommand), typeof(FormComboBox), new PropertyMetadata(null,
                (d, _) => ((FormComboBox)d).RefreshFilteredItems()));

        public static readonly DependencyProperty AddTitleProperty =
            DependencyProperty.Register(nameof(AddTitle), typeof(string), typeof(FormComboBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IsSearchableProperty =
            DependencyProperty.Register(nameof(IsSearchable), typeof(bool), typeof(FormComboBox), new PropertyMetadata(false,
                (d, e) =>
                {
                    var box = (FormComboBox)d;
                    box.IsPlain = !((bool)e.NewValue);
                    if ((bool)e.NewValue && !box.IsFocused && box.SelectedItem is { } chosen)
                        box.SearchText = box.DisplayTextOf(chosen);
                    box.RefreshFilteredItems();
                }));

        /// <summary>Whether non-searchable uses a stock ComboBox part for rendering.</summary>
        public static readonly DependencyProperty IsPlainProperty =
            DependencyProperty.Register(nameof(IsPlain), typeof(bool), typeof(FormComboBox), new PropertyMetadata(true));

        public static readonly DependencyProperty CreateOptionFormatProperty =
            DependencyProperty.Register(nameof(CreateOptionFormat), typeof(string), typeof(FormComboBox), new PropertyMetadata("{0}"));

        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(FormComboBox), new PropertyMetadata(string.Empty,
                (d, _) => ((FormComboBox)d).OnSearchTextChanged()));

        /// <summary>Mirrors <c>FloatingLabel.IsFloating</c>.</summary>
        public static readonly DependencyProperty IsFloatingProperty =
            DependencyProperty.Register(nameof(IsFloating), typeof(bool), typeof(FormComboBox), new PropertyMetadata(false));

        /// <summary>Mirrors <c>FloatingLabel.IsActive</c> — focus, not content.</summary>
        public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.Register(nameof(IsFocused), typeof(bool), typeof(FormComboBox), new PropertyMetadata(false));

        /// <summary>Whether the popup list is open.</summary>
        public bool IsDropDownOpen { get; private set; }

        public static readonly DependencyProperty ComboBoxHeightProperty =
            DependencyProperty.Register(nameof(ComboBoxHeight), typeof(double?), typeof(FormComboBox), new PropertyMetadata(null));

        public static readonly DependencyProperty FilteredItemsProperty =
            DependencyProperty.Register(nameof(FilteredItems), typeof(IEnumerable), typeof(FormComboBox), new PropertyMetadata(null));

        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public object? SelectedValue { get => GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }
        public string SelectedValuePath { get => (string)GetValue(SelectedValuePathProperty); set => SetValue(SelectedValuePathProperty, value); }
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }
        public DataTemplate? ItemTemplate { get => (DataTemplate?)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public Style? ItemContainerStyle { get => (Style?)GetValue(ItemContainerStyleProperty); set => SetValue(ItemContainerStyleProperty, value); }
        public ICommand? AddCommand { get => (ICommand?)GetValue(AddCommandProperty); set => SetValue(AddCommandProperty, value); }
        public string AddTitle { get => (string)GetValue(AddTitleProperty); set => SetValue(AddTitleProperty, value); }
        public bool IsSearchable { get => (bool)GetValue(IsSearchableProperty); set => SetValue(IsSearchableProperty, value); }
        public bool IsPlain { get => (bool)GetValue(IsPlainProperty); private set => SetValue(IsPlainProperty, value); }
        public string CreateOptionFormat { get => (string)GetValue(CreateOptionFormatProperty); set => SetValue(CreateOptionFormatProperty, value); }
        public string SearchText { get => (string)GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }
        public bool HasLabel => !string.IsNullOrEmpty(Label);
        public bool IsFloating { get => (bool)GetValue(IsFloatingProperty); private set => SetValue(IsFloatingProperty, value); }
        public bool IsFocused { get => (bool)GetValue(IsFocusedProperty); private set => SetValue(IsFocusedProperty, value); }
        public double? ComboBoxHeight { get => (double?)GetValue(ComboBoxHeightProperty); set => SetValue(ComboBoxHeightProperty, value); }
        public IEnumerable? FilteredItems { get => (IEnumerable?)GetValue(FilteredItemsProperty); private set => SetValue(FilteredItemsProperty, value); }

        /// <summary>True between unload and the next load; suggestion rebuilds wait until then.</summary>
        private bool _offScreen;

        public FormComboBox()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // A page navigated back to comes back warm: the suggestion
                // list may have missed changes made while the page was away.
                _offScreen = false;
                WatchItemsSource();
                if (_suggestionsStale) RefreshFilteredItems();
                ResolveSelection();
            };
            Unloaded += (_, _) =>
            {
                _offScreen = true;
                UnwatchItemsSource();
                CloseSuggestions();
                if (IsFocused)
                {
                    IsFocused = false;
                    if (IsSearchActive) ResetSearch();
                    UpdateIsFloating();
                }
            };
        }

        // -- Selection -------------------------------------------------

        private void UpdateIsFloating() =>
            IsFloating = IsFocused || IsDropDownOpen || SelectedItem != null || SelectedValue != null || !string.IsNullOrEmpty(SearchText);

        private bool _resolvingSelection;
        /// <summary>The key of what the user last picked, held until that item shows up in the list.</summary>
        private object? _wantedKey;

        private void OnSelectedItemChanged()
        {
            UpdateIsFloating();

            if (SelectedItem != null && !_resolvingSelection)
                _wantedKey = KeyOf(SelectedItem);
            ResolveSelectionSoon();

            if (!IsSearchable) return;
            if (!IsFocused && SelectedItem is { } chosen)
            {
                var text = DisplayTextOf(chosen);
                if (SearchText != text) SearchText = text;
            }
            RefreshFilteredItems();
        }

        private void OnSelectedValueChanged()
        {
            UpdateIsFloating();

            if (SelectedValue != null && !string.IsNullOrEmpty(SelectedValuePath))
                _wantedKey = SelectedValue;

            ResolveSelectionSoon();

            if (!IsSearchable || string.IsNullOrEmpty(SelectedValuePath)) return;

            if (Equals(ValueOf(SelectedItem), SelectedValue)) return;

            var matching = EnumerateItems().FirstOrDefault(i => Equals(ValueOf(i), SelectedValue));
            if (matching != null) SelectedItem = matching;
        }

        // -- Filtering -------------------------------------------------

        /// <summary>The suggestion list's own collection, never replaced; it is reconciled in place by <see cref="SyncSuggestions"/>.</summary>
        private readonly ObservableCollection<object> _suggestions = [];

        /// <summary>The name the text field is offering to create, or empty when nothing is. Taken during the filter to save a second pass through the list.</summary>
        private string _pendingCreateName = string.Empty;

        private void RefreshFilteredItems() => RefreshFilteredItems(rebuildNow: false);

        /// <summary><paramref name="rebuildNow"/> forces the rebuild, for a suggestion list that is about to open.</summary>
        private void RefreshFilteredItems(bool rebuildNow)
        {
            if (!IsSearchable)
            {
                FilteredItems = ItemsSource;
                return;
            }

            var term = SearchText?.Trim() ?? string.Empty;
            _pendingCreateName = NothingMatches(term) ? term : string.Empty;

            var results = Filter(term);
            if (_pendingCreateName.Length > 0)
                results.Add(new CreateSuggestion(string.Format(System.Globalization.CultureInfo.CurrentCulture, CreateOptionFormat, _pendingCreateName)));

            if (_offScreen || (!rebuildNow && IsFocused && SearchPart is { IsSuggestionListOpen: false }))
            {
                _suggestionsStale = true;
                return;
            }

            _suggestionsStale = false;
            SyncSuggestions(results);
            FilteredItems = _suggestions;
        }

        private List<object> Filter(string term)
        {
            var all = EnumerateItems().ToList();
            if (!IsSearchActive) return all;
            return all.Where(i => DisplayTextOf(i).Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Reconciles the collection in place and in order, so that unchanged rows keep their item containers.</summary>
        private void SyncSuggestions(List<object> desired)
        {
            var keep = new HashSet<object>(desired, ReferenceEqualityComparer.Instance);
            for (var i = _suggestions.Count - 1; i >= 0; i--)
                if (!keep.Contains(_suggestions[i]))
                    _suggestions.RemoveAt(i);

            for (var i = 0; i < desired.Count; i++)
            {
                if (i < _suggestions.Count && ReferenceEquals(_suggestions[i], desired[i])) continue;

                if (_suggestions.Contains(desired[i]))
                {
                    _suggestions.Clear();
                    foreach (var item in desired)
                        _suggestions.Add(item);
                    return;
                }

                _suggestions.Insert(i, desired[i]);
            }
        }

        // -- Reacting to the items changing ----------------------------

        private INotifyCollectionChanged? _watchedSource;

        /// <summary>
        /// Follows the collection's own change notifications, so callers that
        /// add to or remove from it need not reassign it.
        /// </summary>
        private void ItemsSource_CollectionChanged(
            object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (DispatcherQueue.HasThreadAccess)
            {
                // The keyed match the selection was waiting for may exist now.
                RefreshFilteredItems();
                ResolveSelectionSoon();
                return;
            }

            // Raised off the UI thread: marshal to the control's own queue,
            // and do nothing once the control has left the page.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!IsLoaded) return;
                RefreshFilteredItems();
                ResolveSelection();
            });
        }

        /// <summary>Subscribes when the collection is one this type watches: one that raises change notifications. Anything else is replaced wholesale by a caller.</summary>
        private void WatchItemsSource()
        {
            if (ItemsSource is INotifyCollectionChanged collection and not null && !ReferenceEquals(collection, _watchedSource))
            {
                UnwatchItemsSource();
                collection.CollectionChanged += ItemsSource_CollectionChanged;
                _watchedSource = collection;
            }

            if (_watchedSource != null)
                RefreshFilteredItems();
        }

        /// <summary>Stops following the collection, so changes after unload do not reach a control with no page.</summary>
        private void UnwatchItemsSource()
        {
            if (_watchedSource == null) return;
            _watchedSource.CollectionChanged -= ItemsSource_CollectionChanged;
            _watchedSource = null;
        }

        /// <summary>Also queued: the collection may not be populated when the selection is set.</summary>
        private void ResolveSelectionSoon()
        {
            if (!IsPlain)
            {
                ResolveSelection();
            }

            DispatcherQueue?.TryEnqueue(() =>
            {
                if (IsLoaded) ResolveSelection();
            });
        }

        /// <summary>
        /// Finds the item the user has picked, or the item they last picked, in
        /// the current collection. <see cref="_wantedKey"/> keeps the last pick
        /// while the list has not caught up.
        /// </summary>
        private void ResolveSelection()
        {
            if (_resolvingSelection || ItemsSource == null) return;
            var all = EnumerateItems().ToList();
            if (all.Count == 0) return;

            _resolvingSelection = true;
            try
            {
                object? target = null;

                if (SelectedValue is { } value && !string.IsNullOrEmpty(SelectedValuePath))
                {
                    target = all.FirstOrDefault(i => Equals(ValueOf(i), value));
                }
                else if (SelectedItem is { } chosen && !all.Any(i => ReferenceEquals(i, chosen)))
                {
                    // Not in the current list: match it up by key as the
                    // same entity, loaded into another list.
                    var key = KeyOf(chosen);
                    target = all.FirstOrDefault(i => Equals(KeyOf(i), key));
                }

                else if (SelectedItem is null && (SelectedValue is null || string.IsNullOrEmpty(SelectedValuePath)))
                {
                    // Someone chose this item, so they do
                    // not want to deselect it because the
                    // list has not yet caught up.
                    if (IsPlain && _wantedKey is { } wanted)
                        target = all.FirstOrDefault(i => Equals(KeyOf(i), wanted));
                }

                // Plain mode's own ComboBox may still hold the old list's
                // container; writing it would throw and wedge selection for
                // good. Skipping is right: its items binding will resolve it
                // again when the new list lands.
                if (target != null && IsPlain && ComboBoxPart is { } ourComboBox &&
                    !ourComboBox.Items.Contains(target))
                    return;

                if (target != null && !ReferenceEquals(target, SelectedItem))
                    SelectedItem = target;
            }
            finally
            {
                _resolvingSelection = false;
            }
        }

        /// <summary>How rows from separately loaded lists are matched up: by <see cref="SelectedValuePath"/>, or by <c>Id</c>.</summary>
        private object? KeyOf(object item)
        {
            var path = string.IsNullOrEmpty(SelectedValuePath) ? "Id" : SelectedValuePath;
            return item.GetType().GetProperty(path)?.GetValue(item) ?? item;
        }

        /// <summary>Follows the new collection and resolves the selection against it.</summary>
        private void OnItemsSourceChanged()
        {
            // A warm page's properties are assigned again, with none of
            // the load and unload the re-attach never saw; the watch must
            // follow the collection these name, not the one taken at
            // attach.
            UnwatchItemsSource();
            if (!_offScreen) WatchItemsSource();
            RefreshFilteredItems();
            ResolveSelectionSoon();
        }

        // -- Search ----------------------------------------------------

        /// <summary>The text field no longer says what was picked, so the list is being searched. Restoring the name when the field is left alone is how that is undone.</summary>
        private bool IsSearchActive =>
            !string.IsNullOrWhiteSpace(SearchText) && !string.Equals(SearchText.Trim(), DisplayTextOf(SelectedItem), StringComparison.OrdinalIgnoreCase);

        private bool NothingMatches(string text) =>
            AddCommand != null && IsSearchActive && !EnumerateItems().Any(i => string.Equals(DisplayTextOf(i), text, StringComparison.OrdinalIgnoreCase));

        /// <summary>Refilters, and mirrors the text into the search field when it was set from code.</summary>
        private void OnSearchTextChanged()
        {
            RefreshFilteredItems();
            UpdateIsFloating();

            if (SearchPart is { } part && part.Text != SearchText)
                part.Text = SearchText ?? string.Empty;
        }

        private IEnumerable<object> EnumerateItems() => ItemsSource?.Cast<object>() ?? [];

        private string DisplayTextOf(object? item) => ItemDisplayTextConverter.TextOf(item, DisplayMemberPath);

        private object? ValueOf(object? item)
        {
            if (item == null || string.IsNullOrEmpty(SelectedValuePath)) return item;
            return item.GetType().GetProperty(SelectedValuePath)?.GetValue(item);
        }

        private void ResetSearch()
        {
            SearchText = DisplayTextOf(SelectedItem);
            _pendingCreateName = string.Empty;
        }

        private void SearchPart_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateSuggestionTemplates();

            // Set here rather than bound in XAML, so the part starts with
            // the text the control already holds.
            SearchPart!.Text = SearchText ?? string.Empty;

            HideClearButton(SearchPart!);

            if (_followedSearchPart == SearchPart) return;
            _followedSearchPart = SearchPart;

            SearchPart!.RegisterPropertyChangedCallback(AutoSuggestBox.IsSuggestionListOpenProperty, (box, _) =>
            {
                IsDropDownOpen = ((AutoSuggestBox)box).IsSuggestionListOpen;
                UpdateIsFloating();
            });
        }

        private AutoSuggestBox? _followedSearchPart;

        /// <summary>The clear button belongs to a search field; a combo's only uses are choosing and, here, creating.</summary>
        private static void HideClearButton(DependencyObject root)
        {
            if (root is FrameworkElement { Name: "DeleteButton" } button)
            {
                button.MinWidth = 0;
                button.Width = 0;
                button.Opacity = 0;
                button.IsHitTestVisible = false;
                return;
            }

            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(root); i < count; i++)
                HideClearButton(VisualTreeHelper.GetChild(root, i));
        }

        /// <summary>Pushes <see cref="DisplayMemberPath"/> and the item template into the suggestions' own binding; see <c>SuggestionTextTemplate</c>.</summary>
        private void UpdateSuggestionTemplates()
        {
            if (Resources["SuggestionText"] is ItemDisplayTextConverter converter)
                converter.Path = DisplayMemberPath;

            if (SearchPart == null) return;

            // The autofill popup renders suggestions through ItemTemplate,
            // which is what a pick renders as at rest. It is not the
            // candidate's ItemContainerStyle: that makes its own container
            // and never applies to these.
            SearchPart.ItemTemplateSelector = new FormComboSuggestionTemplateSelector()
            {
                ItemTemplate = ItemTemplate ?? (DataTemplate)Resources["SuggestionTextTemplate"],
                CreateTemplate = (DataTemplate)Resources["SuggestionCreateTemplate"],
            };
        }

        private void SearchPart_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput &&
                ((FrameworkElement)sender).IsLoaded &&
                FocusIsInSearchBox())
            {
                ApplyTypedText(sender.Text);
            }
        }

        /// <summary>Marks the list to be rebuilt when it next opens or the control loads.</summary>
        private bool _suggestionsStale;

        internal void ApplyTypedText(string text)
        {
            SearchText = text;
            OpenSuggestions();
        }

        private void OpenSuggestions()
        {
            var part = SearchPart;
            if (part is not { IsLoaded: true }) return;

            if (_suggestionsStale)
                RefreshFilteredItems(rebuildNow: true);

            part.IsSuggestionListOpen = _suggestions.Count > 0;
        }

        private void CloseSuggestions()
        {
            var part = SearchPart;
            if (part is { IsSuggestionListOpen: true })
                part.IsSuggestionListOpen = false;
        }

        private void SearchPart_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // A chosen row is picked; without one, the typed text is
            // submitted.
            if (args.ChosenSuggestion is { } chosen)
            {
                Choose(chosen);
            }
            else
            {
                SubmitTypedText();
            }
        }

        internal void Choose(object suggestion)
        {
            if (suggestion is CreateSuggestion)
            {
                RequestAdd();
                return;
            }

            CloseSuggestions();

            SelectedItem = suggestion;

            // Keep the value in step with the item.
            if (!string.IsNullOrEmpty(SelectedValuePath))
                SelectedValue = ValueOf(suggestion);

            ResetSearch();
        }

        /// <summary>For the self-test: picks the offered suggestion that reads <paramref name="text"/>, as choosing its row does; false when none does.</summary>
        internal bool TrySelectSearchSuggestionForTest(string text)
        {
            var row = _suggestions.FirstOrDefault(s => s is not CreateSuggestion && DisplayTextOf(s) == text);
            if (row is null) return false;
            Choose(row);
            return true;
        }

        /// <summary>Submits what was typed: creates it when that is offered, otherwise picks the exact or the only match.</summary>
        private void SubmitTypedText()
        {
            if (_pendingCreateName.Length > 0)
            {
                RequestAdd();
                return;
            }

            var text = SearchText?.Trim() ?? string.Empty;
            var typed = EnumerateItems().FirstOrDefault(i => string.Equals(DisplayTextOf(i), text, StringComparison.OrdinalIgnoreCase));
            if (typed != null)
            {
                Choose(typed);
                return;
            }

            var matches = Filter(text);
            if (matches.Count == 1) Choose(matches[0]);
        }

        private void SearchPart_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            var part = SearchPart;
            if (part == null) return;

            if (e.Key == Windows.System.VirtualKey.Down && !part.IsSuggestionListOpen)
            {
                e.Handled = true;
                OpenSuggestions();
            }
            else if (e.Key == Windows.System.VirtualKey.Escape && !part.IsSuggestionListOpen && IsSearchActive)
            {
                e.Handled = true;
                ResetSearch();
            }
        }

        private void SearchChevron_Click(object sender, RoutedEventArgs e)
        {
            var part = SearchPart;
            if (part == null) return;

            if (part.IsSuggestionListOpen)
            {
                CloseSuggestions();
                return;
            }

            part.Focus(FocusState.Programmatic);
            OpenSuggestions();
        }

        private void SearchPart_LostFocus(object sender, RoutedEventArgs e) =>
            // Deferred until focus has settled elsewhere and a chosen
            // suggestion has been handled.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (!IsLoaded) return;

                if (FocusIsInSearchBox() ||
                    SearchPart is { IsSuggestionListOpen: true }) return;

                IsFocused = false;
                if (IsSearchActive)
                    ResetSearch();
                UpdateIsFloating();
            });

        /// <summary>True while keyboard focus is within the search field.</summary>
        private bool FocusIsInSearchBox()
        {
            var part = SearchPart;
            if (part is not { IsLoaded: true } || XamlRoot == null) return false;

            for (DependencyObject? element = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
                element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (ReferenceEquals(element, part)) return true;
            }

            return false;
        }

        private void Part_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is AutoSuggestBox box && !IsFocused)
            {
                HideClearButton(box);

                if (e.OriginalSource is TextBox text)
                {
                    SelectAllOnFocus(text);
                }
            }

            IsFocused = true;
            UpdateIsFloating();
        }

        /// <summary>Selects the whole field for typing, after the caret placement the press started at.</summary>
        private void SelectAllOnFocus(TextBox text) =>
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (IsLoaded && text.FocusState != FocusState.Unfocused)
                    text.SelectAll();
            });

        private void ComboBoxPart_LostFocus(object sender, RoutedEventArgs e)
        {
            IsFocused = false;
            UpdateIsFloating();
        }

        /// <summary>Puts the current selection into a ComboBox part that has just been loaded.</summary>
        private void ComboBoxPart_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ComboBox combo) return;

            if (SelectedItem is { } item && !ReferenceEquals(combo.SelectedItem, item))
            {
                combo.SelectedItem = item;
                return;
            }

            if (SelectedItem is null && SelectedValue is { } value && !Equals(combo.SelectedValue, value))
                combo.SelectedValue = value;
        }

        private void ComboBoxPart_DropDownChanged(object? sender, object? e)
        {
            IsDropDownOpen = ComboBoxPart?.IsDropDownOpen ?? false;
            UpdateIsFloating();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e) => RequestAdd();

        private void RequestAdd()
        {
            var text = string.IsNullOrEmpty(_pendingCreateName) ? null : _pendingCreateName;

            CloseSuggestions();

            var command = AddCommand;
            if (command is not { } command1 || !command1.CanExecute(text)) return;

            command1.Execute(text);
            ResetSearch();
        }

        public double EffectiveHeight(double? comboBoxHeight) => comboBoxHeight ?? (double)Application.Current.Resources["InputHeight"];

        public Thickness EffectivePadding(bool hasLabel) => hasLabel ? new Thickness(14, 21, 4, 3) : new Thickness(14, 0, 4, 0);

        public VerticalAlignment EffectiveContentAlignment(bool hasLabel) => hasLabel ? VerticalAlignment.Top : VerticalAlignment.Center;

        public Style? SearchTextBoxStyle(string label) =>
            (Style)Application.Current.Resources[string.IsNullOrEmpty(label) ? "SearchComboTextBoxUnlabelledStyle" : "SearchComboTextBoxStyle"]!;

        public string InnerDisplayMemberPath(string displayMemberPath, DataTemplate? itemTemplate) => itemTemplate != null ? string.Empty : displayMemberPath;

        public Visibility ToVisibility(object? value) => value != null ? Visibility.Visible : Visibility.Collapsed;
    }
