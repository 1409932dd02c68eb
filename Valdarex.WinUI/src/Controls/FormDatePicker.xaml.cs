/*
 * Keeps an embedded CalendarDatePicker (PickerPart) in two-way sync with a nullable SelectedDate
 * dependency property, and derives a floating-label state from focus and selection. SelectedDate
 * changes reach the picker through OnSelectedDateChanged under a reentrancy flag, and picker edits
 * come back through PickerPart_DateChanged; both compare only the date part, so a time-of-day
 * difference alone never causes a write. Language and date order follow the app's localization
 * service and are re-applied when the language changes. The placeholder and the template's
 * DateText are adjusted so that a label that is not floating is the only visible text.
 */
using Valdarex.Ui.Core.Formatting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valdarex.WinUI.Localization;

namespace Valdarex.WinUI.Controls;

    public sealed partial class FormDatePicker : UserControl
{
    /// <summary>
    /// True only while OnSelectedDateChanged is writing PickerPart.Date; PickerPart_DateChanged
    /// returns early while it is set, so the picker's echoed DateChanged does not write
    /// SelectedDate back.
    /// </summary>
    private bool _syncingFromSelectedDate;

    /// <summary>
    /// Used as the placeholder whenever no visible prompt is wanted; UpdatePlaceholder compares
    /// against it to decide whether to copy the placeholder into DateText.
    /// </summary>
    private const string BlankPlaceholder = "\u200B";

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FormDatePicker), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Every new value, including null, goes to OnSelectedDateChanged, which pushes it into the
    /// picker and refreshes IsFloating.
    /// </summary>
    public static readonly DependencyProperty SelectedDateProperty =
        DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(FormDatePicker),
            new PropertyMetadata(null, (d, e) => ((FormDatePicker)d).OnSelectedDateChanged((DateTime?)e.NewValue)));

    public static readonly DependencyProperty IsFloatingProperty =
        DependencyProperty.Register(nameof(IsFloating), typeof(bool), typeof(FormDatePicker), new PropertyMetadata(false));

    public static readonly DependencyProperty IsFocusedProperty =
            DependencyProperty.Register(nameof(IsFocused), typeof(bool), typeof(FormDatePicker), new PropertyMetadata(false));

        public FormDatePicker()
        {
            InitializeComponent();
            // Subscribing in Loaded and unsubscribing in Unloaded pairs the two, so a control that
            // is unloaded and loaded again holds exactly one handler.
            Loaded += (_, _) =>
            {
                ApplyAppLanguage();
                UpdatePlaceholder();
                if (StrExtension.Localization is { } localization)
                    localization.LanguageChanged += OnLanguageChanged;
            };
            Unloaded += (_, _) =>
            {
                if (StrExtension.Localization is { } localization)
                    localization.LanguageChanged -= OnLanguageChanged;
            };
        }

        /// <summary>
        /// The refresh is queued on the control's DispatcherQueue rather than run inline, so the
        /// picker is always updated from the control's own dispatcher.
        /// </summary>
        private void OnLanguageChanged() => DispatcherQueue.TryEnqueue(() => { ApplyAppLanguage(); UpdatePlaceholder(); });

        /// <summary>
        /// Pins the picker's language and date order to the app language:
        /// MM/DD/YYYY for English, DD/MM/YYYY otherwise.
        /// </summary>
        private void ApplyAppLanguage()
        {
            // A missing localization service or any language other than "en" gives the Spanish
            // culture and day-first order; "EN" also counts as English because case is ignored.
            var english = string.Equals(StrExtension.Localization?.CurrentLanguage, "en", StringComparison.OrdinalIgnoreCase);
            PickerPart.Language = english ? "en-US" : "es-ES";
            PickerPart.DateFormat = english
                ? "{month.integer(2)}/{day.integer(2)}/{year.full}"
                : "{day.integer(2)}/{month.integer(2)}/{year.full}";
        }

    public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public DateTime? SelectedDate
        {
            get => (DateTime?)GetValue(SelectedDateProperty);
            // Equal values skip SetValue, so assigning the current value raises no change
            // callback; the comparison includes the time of day.
            set { if (!Equals(SelectedDate, value)) SetValue(SelectedDateProperty, value); }
        }

        public bool HasLabel => !string.IsNullOrEmpty(Label);

        public bool IsFloating
        {
            get => (bool)GetValue(IsFloatingProperty);
            private set => SetValue(IsFloatingProperty, value);
        }

        /// <summary>
        /// True when focus is inside the embedded picker. The label floats while
        /// focused even if no date is selected yet. Tracked through the
        /// CalendarDatePicker's own GotFocus/LostFocus.
        /// </summary>
        public bool IsFocused
        {
            get => (bool)GetValue(IsFocusedProperty);
            private set => SetValue(IsFocusedProperty, value);
        }

        private void OnSelectedDateChanged(DateTime? value)
        {
            // A SelectedDate at 15:30 and a picker date at midnight on the same day compare equal,
            // so nothing is written, but the floating state is still refreshed.
            DateTime? current = PickerPart.Date?.Date;
            DateTime? incoming = value?.Date;
            if (current == incoming)
            {
                UpdateIsFloating();
                return;
            }
            _syncingFromSelectedDate = true;
            try
            {
                PickerPart.Date = value.HasValue ? LocalMidnight(value.Value) : null;
            }
            finally
            {
                _syncingFromSelectedDate = false;
            }
            UpdateIsFloating();
        }

        /// <summary>
        /// The time is stripped and the kind set to Unspecified so the offset can be supplied
        /// explicitly; that offset is looked up for this particular day, so days on either side of
        /// a daylight-saving change each get their own.
        /// </summary>
        private static DateTimeOffset LocalMidnight(DateTime date)
        {
            var day = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
            return new DateTimeOffset(day, TimeZoneInfo.Local.GetUtcOffset(day));
        }

        private void PickerPart_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
        {
            // WHY: while our own code is pushing a SelectedDate into the picker, guard with the _syncingFromSelectedDate flag so we don't loop.
            if (_syncingFromSelectedDate) return;

            DateTime? current = SelectedDate?.Date;
            DateTime? picked = args.NewDate?.Date;
            // Picking the day SelectedDate already holds leaves it unchanged, keeping its time
            // part.
            if (current == picked) return;
            var newValue = args.NewDate;
            // Assigning runs OnSelectedDateChanged, which finds the picker already on that day and
            // only updates IsFloating.
            SelectedDate = newValue.HasValue ? LocalDay.PickedDay(newValue.Value) : null;
        }

        private void PickerPart_FocusChanged(object sender, RoutedEventArgs e)
        {
            // FocusState is read rather than the event type, so one handler serves both gaining
            // and losing focus.
            IsFocused = PickerPart.FocusState != FocusState.Unfocused;
            UpdateIsFloating();
        }

        private void UpdateIsFloating()
        {
            IsFloating = IsFocused || SelectedDate != null;
            UpdatePlaceholder();
        }

        /// <summary>
        /// While a label is shown and not floating, the picker's placeholder is blanked
        /// and its DateText hidden so only the label is visible. Otherwise the localized
        /// "select date" placeholder is shown.
        /// </summary>
        private void UpdatePlaceholder()
        {
            var hideAll = HasLabel && !IsFloating;
            PickerPart.PlaceholderText = hideAll
                ? BlankPlaceholder
                : StrExtension.Localization?.Get("Str_Common_SelectDate") ?? BlankPlaceholder;
            // ApplyTemplate is called so the template's parts exist and FindPart can reach
            // DateText before the first layout; if no such part is found, only PlaceholderText
            // changes.
            PickerPart.ApplyTemplate();
            var t = FindPart(PickerPart, "DateText");
            if (t != null)
            {
                t.Opacity = (hideAll && SelectedDate == null) ? 0 : 1;
                // With the prompt visible and no date selected, the localized placeholder is also
                // written into DateText directly.
                if (!hideAll && SelectedDate == null && PickerPart.PlaceholderText != BlankPlaceholder)
                {
                    t.Text = PickerPart.PlaceholderText;
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first TextBlock with the given name, or null.
        /// </summary>
        private static TextBlock? FindPart(DependencyObject root, string name)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock text && text.Name == name)
                    return text;
                var found = FindPart(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        public Thickness EffectivePadding(bool hasLabel)
        {
            // With a label, content is pushed down by a 21 top and 3 bottom padding; without one,
            // vertical padding is zero. Horizontal padding is 14 in both cases.
            return hasLabel
                ? new Thickness(14, 21, 14, 3)
                : new Thickness(14, 0, 14, 0);
        }

        /// <summary>
        /// When label-hidden, center the inner DatePicker content vertically.
        /// </summary>
        public VerticalAlignment EffectiveContentAlignment(bool hasLabel)
        {
            return hasLabel ? VerticalAlignment.Top : VerticalAlignment.Center;
        }

}
