/*
 * Registers and implements the self-test checks for the app's custom input controls (FormTextBox,
 * SearchBar, BarcodeInput, FormComboBox), plus a registration hook for cost-sheet checks. Each
 * check returns null on success or a sentence describing the failure, and the Add methods hand
 * each check, under a dotted id, to the caller's checkAsync runner, awaiting them one after
 * another. The recursion checks assign a bare control's text three times and count its
 * property-changed callbacks against RecursionBound. The layout and focus checks put one control
 * alone in a window moved off-screen, poll WaitUntilAsync until its template is in the visual
 * tree, and walk that tree with the Find helpers here. They close the window in finally so the
 * next check starts clean, and the search checks share that setup through
 * WithSearchableComboAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valdarex.WinUI.Controls;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The synchronous checks are wrapped in Task.FromResult so every check fits the one
    /// Func&lt;Task&lt;string?&gt;&gt; shape; because each call is awaited before the next, this
    /// list is also the order the checks run in.
    /// </summary>
    private static async Task AddControlsChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync)
    {
        await checkAsync("controls.form-text-box-text-does-not-recurse", () => Task.FromResult(FormTextBoxTextDoesNotRecurse()));
        await checkAsync("controls.search-bar-text-does-not-recurse", () => Task.FromResult(SearchBarTextDoesNotRecurse()));
        await checkAsync("controls.barcode-input-text-does-not-recurse", () => Task.FromResult(BarcodeInputTextDoesNotRecurse()));
        await checkAsync("controls.form-combo-box-search-text-does-not-recurse", () => Task.FromResult(FormComboBoxSearchTextDoesNotRecurse()));
        await checkAsync("controls.form-combo-box-follows-items-added-after-binding", () => Task.FromResult(FormComboBoxFollowsItemsAddedAfterBinding()));
        await checkAsync("controls.form-combo-box-floats-with-an-initial-value", () => Task.FromResult(FormComboBoxFloatsWithAnInitialValue()));
        await checkAsync("controls.form-combo-box-search-is-one-box-that-fills-the-control", FormComboBoxSearchIsOneBoxThatFillsTheControlAsync);
        await checkAsync("controls.form-combo-box-typing-filters-the-suggestions", FormComboBoxTypingFiltersTheSuggestionsAsync);
        await checkAsync("controls.form-combo-box-choosing-a-suggestion-selects-it", FormComboBoxChoosingASuggestionSelectsItAsync);
        await checkAsync("controls.form-combo-box-focused-paints-nothing-outside-itself", FormComboBoxFocusedPaintsNothingOutsideItselfAsync);
        await checkAsync("controls.form-combo-box-dropdown-lands-under-the-box", SelfTestFormComboBoxDropDownAsync);
        await checkAsync("controls.form-combo-box-focused-takes-the-focus-colours", FormComboBoxFocusedTakesTheFocusColoursAsync);
    }

    /// <summary>
    /// The combo's suggestion: an option the full collection holds must turn into the field's own
    /// committed value once the user picks it.
    /// </summary>
    private static Task<string?> FormComboBoxChoosingASuggestionSelectsItAsync()
    {
        // Captures whatever value reaches AddCommand; it stays null unless the combo sends
        // something through the command, and the check fails if it does.
        var created = (string?)null;
        return WithSearchableComboAsync(async (control, box) =>
        {
            control.ApplyTypedText("Ciego");
            var suggestions = control.FilteredItems?.Cast<object>().ToList() ?? [];
            // List pattern: exactly two entries, the first any object whose text is "Ciego
            // Montero" and the second a CreateSuggestion for "Ciego". Of the three options, only
            // "Ciego Montero" contains "Ciego", so an extra match or a missing create row fails
            // here.
            if (suggestions is not [var first, CreateSuggestion { Text: "Ciego" }] || first.ToString() != "Ciego Montero")
            {
                return $"\"Ciego\" suggests [{string.Join(", ", control.FilteredItems?.Cast<object>() ?? [])}], not one \"Ciego Montero\" row and the row to create \"Ciego\"";
            }

            if (!control.TrySelectSearchSuggestionForTest("Ciego Montero"))
            {
                return "the Ciego Montero row does not take the search selection";
            }

            // Polled rather than read at once, so a commit that lands shortly after the selection
            // call still counts.
            if (!await WaitUntilAsync(() => control.SelectedItem as string == "Ciego Montero", 2))
            {
                return $"choosing the row committed {control.SelectedItem ?? "nothing"}, not \"Ciego Montero\"";
            }

            if (created is not null)
            {
                return $"choosing an existing row also sent {created} through {nameof(FormComboBox.AddCommand)}";
            }

            return null;
        }, new RelayCommand<string>(value => created = value));
    }

    /// <summary>
    /// The shared setup for every check that needs a live, searchable
    /// <see cref="FormComboBox"/>: laid out in an off-screen window, with its
    /// <see cref="AutoSuggestBox"/> focused.
    /// </summary>
    private static async Task<string?> WithSearchableComboAsync(Func<FormComboBox, AutoSuggestBox, Task<string?>> body, ICommand? addCommand = null)
    {
        // Three fixed options: the filter check relies on "Ci" matching only "Ciego Montero" and
        // on an empty search showing exactly three entries.
        var control = new FormComboBox
        {
            Label = "Marca",
            IsSearchable = true,
            ItemsSource = new[] { "Ciego Montero", "KDM Gold", "La Prueba" },
            AddCommand = addCommand
        };
        var window = new Window { Content = control };
        try
        {
            // Moved far off-screen before activating, so the window gets a real layout pass
            // without appearing in front of the user.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();
            // Waits for both a XamlRoot and an AutoSuggestBox, so a template that never applied is
            // reported instead of being searched.
            var shown = await WaitUntilAsync(
                () => control.XamlRoot != null
                    && FindDescendant<AutoSuggestBox>(control) is not null,
                2);
            if (!shown)
            {
                return "a searchable combo never laid out an AutoSuggestBox";
            }

            var box = FindDescendant<AutoSuggestBox>(control)!;
            // A searchable combo must hold only the AutoSuggestBox; a ComboBox anywhere in its
            // tree fails the setup before the body runs.
            if (FindDescendant<ComboBox>(control) is not null)
            {
                return "a searchable combo still loads the plain ComboBox beside its AutoSuggestBox";
            }
            box.Focus(FocusState.Programmatic);
            // Waits on the combo's own IsFocused rather than the box's focus state, so the check
            // covers the combo noticing the focus its inner box received.
            if (!await WaitUntilAsync(() => control.IsFocused, 2))
            {
                return "the search box never took the focus";
            }

            return await body(control, box);
        }
        finally
        {
            // Always — leaving a failed FormComboBox's own focus or window behind would
            // break whatever check ran next.
            window.Close();
        }
    }

    /// <summary>
    /// Turns FilteredItems into display strings, giving an empty list when FilteredItems is null; a
    /// non-string entry such as the create row is compared by its ToString text.
    /// </summary>
    private static List<string> Suggestions(FormComboBox control) =>
        control.FilteredItems?.Cast<object>().Select(o => o.ToString() ?? string.Empty).ToList()
        ?? [];

    /// <summary>
    /// The combo's own silhouette: the search box is the one native text box that fills the
    /// whole control — not a sub-part of a second box stacked on top of the field's own.
    /// </summary>
    private static Task<string?> FormComboBoxSearchIsOneBoxThatFillsTheControlAsync()
    {
        return WithSearchableComboAsync((control, box) =>
        {
            // Filled by the local CollectTextBoxes below, which walks every level and also keeps
            // TextBoxes nested inside other TextBoxes' templates, so a second box hidden in a
            // template still raises the count above one.
            var textBoxes = new List<TextBox>();
            CollectTextBoxes(control);
            if (textBoxes.Count != 1)
            {
                return Task.FromResult<string?>($"the searchable combo holds {textBoxes.Count} text boxes, not one");
            }

            var text = textBoxes[0];
            // Compared by reference with the app resource, so a separate style with identical
            // setters does not pass.
            if (!ReferenceEquals(text.Style, Application.Current.Resources["SearchComboTextBoxStyle"]))
            {
                return Task.FromResult<string?>("the search box does not take SearchComboTextBoxStyle (the app's input look)");
            }

            // One DIP of slack for rounding: in a 300 DIP control, a 299.5 DIP box passes and a
            // 298 DIP box fails.
            if (text.ActualWidth < control.ActualWidth - 1)
            {
                return Task.FromResult<string?>($"the search box is {text.ActualWidth:0.#} DIP wide in a {control.ActualWidth:0.#} DIP control");
            }

            // Read from the app's resources, so the check follows whatever height the app's inputs
            // are given.
            var inputHeight = (double)Application.Current.Resources["InputHeight"];
            if (text.ActualHeight < inputHeight - 1)
            {
                return Task.FromResult<string?>($"the search box is {text.ActualHeight:0.#} DIP tall, short of an input's {inputHeight:0.#}");
            }

            return Task.FromResult<string?>(null);

            void CollectTextBoxes(DependencyObject node)
            {
                var count = VisualTreeHelper.GetChildrenCount(node);
                for (var index = 0; index < count; index++)
                {
                    var child = VisualTreeHelper.GetChild(node, index);
                    if (child is TextBox textBox)
                    {
                        textBoxes.Add(textBox);
                    }

                    CollectTextBoxes(child);
                }
            }
        });
    }

    /// <summary>The combo's own live filter against the real committed options.</summary>
    private static Task<string?> FormComboBoxTypingFiltersTheSuggestionsAsync()
    {
        return WithSearchableComboAsync(async (control, box) =>
        {
            // ApplyTypedText drives the filter directly, with no key events, so the suggestions
            // can be read synchronously right after.
            control.ApplyTypedText("Ci");
            var suggestions = Suggestions(control);
            // For "Ci", only "Ciego Montero" of the three options matches, followed by the entry
            // that offers to create the typed text.
            if (suggestions is not ["Ciego Montero", "Ci"])
            {
                return $"\"Ci\" suggests [{string.Join(", ", Suggestions(control))}]";
            }

            var opened = await WaitUntilAsync(() => box.IsSuggestionListOpen, 2);
            if (!opened)
            {
                return "typing did not open the suggestions";
            }

            // "Cix" matches no option, so the list must be reduced to the create row alone.
            control.ApplyTypedText("Cix");
            if (control.FilteredItems?.Cast<object>().ToList() is not [CreateSuggestion { Text: "Cix" }])
            {
                return $"\"Cix\" matches nothing and should offer only to create it, but suggests [{string.Join(", ", Suggestions(control))}]";
            }

            // Going back to "Ci" after "Cix" shows that filtering restarts from the full option
            // list; if it narrowed the previous result, "Ciego Montero" would not come back.
            control.ApplyTypedText("Ci");
            suggestions = Suggestions(control);
            if (suggestions is not ["Ciego Montero", "Ci"])
            {
                return $"taking the letter back suggests [{string.Join(", ", Suggestions(control))}]";
            }

            // An empty search must show all three options and no create row, which is why the
            // count has to be exactly three.
            control.ApplyTypedText(string.Empty);
            if (Suggestions(control).Count != 3)
            {
                return $"clearing the box suggests [{string.Join(", ", Suggestions(control))}], not all three";
            }

            if (control.SearchText != string.Empty)
            {
                return $"the box reads \"{control.SearchText}\" after being cleared";
            }

            return null;
        }, new RelayCommand<string>(_ => { }));
    }

    private static string? FormTextBoxTextDoesNotRecurse()
    {
        var control = new FormTextBox();
        var count = 0;
        // Throwing as soon as the count passes RecursionBound stops a runaway loop inside the
        // callback itself, carrying a message that explains it, instead of letting it run on.
        control.RegisterPropertyChangedCallback(FormTextBox.TextProperty, (_, _) =>
        {
            count++;
            if (count > RecursionBound)
            {
                throw new InvalidOperationException(
                    $"FormTextBox.Text's changed callback re-entered more than {RecursionBound} times for "
                    + "three assignments — Bindings.Update() is re-triggering TextBoxPart's TwoWay x:Bind on Text");
            }
        });
        // Null, empty, then real text: any callback count from 1 up to RecursionBound passes for
        // these three assignments.
        control.Text = null;
        control.Text = string.Empty;
        control.Text = "Contenido real";
        // Zero also fails, so a callback that never fired cannot pass as "no recursion".
        if (count <= 0 || count > RecursionBound)
        {
            return $"Text's changed callback entered {count} times for three assignments — expected a small, bounded number";
        }

        return null;
    }

    private static string? SearchBarTextDoesNotRecurse()
    {
        var control = new SearchBar();
        var count = 0;
        // The same three-assignment pattern and bounds as the FormTextBox check, applied to
        // SearchBar.Text.
        control.RegisterPropertyChangedCallback(SearchBar.TextProperty, (_, _) =>
        {
            count++;
            if (count > RecursionBound)
            {
                throw new InvalidOperationException($"SearchBar.Text's changed callback re-entered more than {RecursionBound} times for three assignments");
            }
        });
        control.Text = null;
        control.Text = string.Empty;
        control.Text = "leche";
        if (count <= 0 || count > RecursionBound)
        {
            return $"Text's changed callback entered {count} times for three assignments — expected a small, bounded number";
        }

        return null;
    }

    private static string? BarcodeInputTextDoesNotRecurse()
    {
        var control = new BarcodeInput();
        var count = 0;
        // The same pattern for BarcodeInput.Text, finishing on a digit string.
        control.RegisterPropertyChangedCallback(BarcodeInput.TextProperty, (_, _) =>
        {
            count++;
            if (count > RecursionBound)
            {
                throw new InvalidOperationException($"BarcodeInput.Text's changed callback re-entered more than {RecursionBound} times for three assignments");
            }
        });
        control.Text = null;
        control.Text = string.Empty;
        control.Text = "7501234567890";
        if (count <= 0 || count > RecursionBound)
        {
            return $"Text's changed callback entered {count} times for three assignments — expected a small, bounded number";
        }

        return null;
    }

    private static string? FormComboBoxSearchTextDoesNotRecurse()
    {
        var control = new FormComboBox();
        var count = 0;
        // The same pattern for FormComboBox.SearchText, with no template or window involved.
        control.RegisterPropertyChangedCallback(FormComboBox.SearchTextProperty, (_, _) =>
        {
            count++;
            if (count > RecursionBound)
            {
                throw new InvalidOperationException(
                    $"FormComboBox.SearchText's changed callback re-entered more than {RecursionBound} times for "
                    + "three assignments");
            }
        });
        control.SearchText = null;
        control.SearchText = string.Empty;
        control.SearchText = "Cirse Montero";
        if (count <= 0 || count > RecursionBound)
        {
            return $"SearchText's changed callback entered {count} times for three assignments — expected a small, bounded number";
        }

        return null;
    }

    private static string? FormComboBoxFollowsItemsAddedAfterBinding()
    {
        var items = new ObservableCollection<string> { "Cirse Montero", "Otra Marca" };
        var control = new FormComboBox { IsSearchable = true, ItemsSource = items };
        // The item is added after ItemsSource was set, so the list shown must follow the
        // ObservableCollection's change notifications rather than the contents at binding time.
        items.Add("Marca Nueva");
        control.SelectedItem = "Marca Nueva";
        var shown = control.FilteredItems?.Cast<object>().Select(i => i.ToString()).ToList() ?? [];
        if (!shown.SequenceEqual(["Cirse Montero", "Otra Marca", "Marca Nueva"]))
        {
            return $"the list shown after Add is [{string.Join(", ", shown)}] — the new item never reached the ComboBox";
        }

        // Removal must be followed too: two entries are left, in their original order.
        items.Remove("Otra Marca");
        shown = control.FilteredItems?.Cast<object>().Select(i => i.ToString()).ToList() ?? [];
        if (!shown.SequenceEqual(["Cirse Montero", "Marca Nueva"]))
        {
            return $"the list shown after Remove is [{string.Join(", ", shown)}]";
        }

        return null;
    }

    private static string? FormComboBoxFloatsWithAnInitialValue()
    {
        var control = new FormComboBox
        {
            IsSearchable = true,
            ItemsSource = new[] { "Cirse Montero", "Otra Marca" },
            SelectedItem = "Cirse Montero",
            SearchText = "Cirse Montero"
        };
        // Checked straight after the initializer, with no window or layout pass, so IsFloating
        // must follow the property values alone.
        if (!control.IsFloating)
        {
            return "FormComboBox.IsFloating stayed false with SelectedItem/SearchText already holding a value — the floating label would render on top of the text instead of above it (the \"Cirse Montero\" bug)";
        }

        return null;
    }

    /// <summary>
    /// Focused: with an option committed and the focused visual states applied, nothing
    /// inside the control paints outside its own bounds. Arranged in an actual window so the
    /// template is applied and its visual tree can be walked.
    /// </summary>
    private static async Task<string?> FormComboBoxFocusedPaintsNothingOutsideItselfAsync()
    {
        var control = new FormComboBox
        {
            Label = "Marca",
            ItemsSource = new[] { "Cirse Montero", "Otra Marca" }
        };
        // Committed after construction, so the focused check runs with a value in place.
        control.SelectedItem = "Cirse Montero";

        var window = new Window { Content = control };
        try
        {
            // Same off-screen move the other whole-window checks in this file already use.
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            // A child count above zero shows the template produced a tree; without it the bounds
            // walk below would find nothing and pass.
            var shown = await WaitUntilAsync(
                () => control.XamlRoot != null
                    && VisualTreeHelper.GetChildrenCount(control) > 0,
                2);
            if (!shown)
            {
                return "the control never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason";
            }

            // The platform's own focus chrome must be absent from the template altogether.
            if (FindNamedElement(control, "Pill") is not null)
            {
                return "a descendant named \"Pill\" exists again — that is the platform's own focus indicator, not ours (see this Style's own remarks above the FocusStates group)";
            }

            if (FindNamedElement(control, "HighlightBackground") is not null)
            {
                return "a descendant named \"HighlightBackground\" exists again — that is the platform's own focus halo, not ours (see this Style's own remarks above the FocusStates group)";
            }

            // This combo is not searchable, so its tree is expected to hold the platform ComboBox
            // that the visual states are driven on.
            var combo = FindDescendant<ComboBox>(control);
            if (combo is null)
            {
                return "no descendant ComboBox was found — the plain combo should have applied the platform's own ComboBox template";
            }

            // Focus forced through the visual states directly rather than a focus call.
            VisualStateManager.GoToState(combo, "Focused", false);
            VisualStateManager.GoToState(combo, "TextBoxFocused", false);
            // A fixed 50 ms pause so the state changes can settle before bounds are measured; this
            // is not a poll.
            await Task.Delay(50);

            // ActualWidth/ActualHeight and TransformBounds' output are both in DIPs.
            var rootBounds = new Windows.Foundation.Rect(0, 0, control.ActualWidth, control.ActualHeight);
            var offenders = new List<string>();
            // The control is both the coordinate anchor and the starting node, so every descendant
            // is measured relative to its top-left corner.
            CollectOutOfBoundsDescendants(control, control, rootBounds, offenders);
            return offenders.Count == 0
                ? null
                : $"with the focused VisualState active, something painted outside the control's own "
                    + $"bounds ({rootBounds.Width:0.#}x{rootBounds.Height:0.#}): {string.Join("; ", offenders)}";
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Focused: the combo's "Background" border takes the same focus border and background
    /// brushes a focused FormTextBox gets.
    /// </summary>
    private static async Task<string?> FormComboBoxFocusedTakesTheFocusColoursAsync()
    {
        var control = new FormComboBox
        {
            Label = "Marca",
            ItemsSource = new[] { "Cirse Montero", "Otra Marca" }
        };

        var window = new Window { Content = control };
        try
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(-8000, -8000));
            window.Activate();

            var shown = await WaitUntilAsync(
                () => control.XamlRoot != null
                    && VisualTreeHelper.GetChildrenCount(control) > 0,
                2);
            if (!shown)
            {
                return "the control never laid out — no template was ever applied, so this check would otherwise pass for the wrong reason";
            }

            var comboBox = FindDescendant<ComboBox>(control);
            if (comboBox is null)
            {
                return "no descendant ComboBox was found — the plain combo should have applied the platform's own ComboBox template";
            }

            // A single type pattern covers both a missing part and a part that is not a Border.
            if (FindNamedElement(comboBox, "Background") is not Border background)
            {
                return "no descendant named \"Background\" was found — without that part this check "
                    + "cannot tell the fix from its absence, so a silent PASS here would be the same "
                    + "false green FormComboBoxHasNoInnerBoxWhenEditableAsync's own remarks warn about";
            }

            // Compared against the resources themselves, so a changed resource is noticed.
            var expectedBorder = ColorOf((Brush)Application.Current.Resources["PrimaryBrush"]);
            var expectedBackground = ColorOf((Brush)Application.Current.Resources["SurfaceFocusBrush"]);

            // Both focus states are checked in turn against the same two expected colours, and the
            // first mismatch found is returned.
            foreach (var state in new[] { "TextBoxFocused", "Focused" })
            {
                VisualStateManager.GoToState(comboBox, state, false);
                await Task.Delay(50);

                var actualBorder = ColorOf(background.BorderBrush);
                if (actualBorder != expectedBorder)
                {
                    return $"in {state}, the \"Background\" Border's BorderBrush is {actualBorder ?? "null"} instead of PrimaryBrush's own {expectedBorder ?? "null"} — a focused combo does not take the same "
                        + $"border a focused FormTextBox already gets";
                }

                var actualBackground = ColorOf(background.Background);
                if (actualBackground != expectedBackground)
                {
                    return $"in {state}, the \"Background\" Border's Background is {actualBackground ?? "null"} instead of SurfaceFocusBrush's own {expectedBackground ?? "null"} — a focused combo does not take the same "
                        + $"background a focused FormTextBox already gets";
                }
            }

            return null;
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>The first descendant of type <typeparamref name="T"/> anywhere in <paramref name="node"/>'s subtree.</summary>
    private static T? FindDescendant<T>(DependencyObject node) where T : DependencyObject
    {
        // Depth-first and pre-order: each child is tested before its own subtree, and an earlier
        // sibling's whole subtree before a later sibling. The node passed in is never itself
        // returned.
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(node, index);
            if (child is T match)
            {
                return match;
            }

            if (FindDescendant<T>(child) is { } deeper)
            {
                return deeper;
            }
        }

        return null;
    }

    private static void CollectOutOfBoundsDescendants(UIElement root, DependencyObject node, Windows.Foundation.Rect rootBounds, List<string> offenders)
    {
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(node, index);
            // Only elements that have a size, are Visible and have opacity above zero are
            // measured. Skipped elements still have their children walked, since the recursive
            // call sits outside this test.
            if (child is FrameworkElement { ActualWidth: > 0, ActualHeight: > 0 } element
                && element.Visibility == Visibility.Visible
                && element.Opacity > 0)
            {
                var bounds = element.TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
                // Half a DIP of tolerance on each side: in a 300 DIP wide control, an element from
                // -0.4 to 300.4 passes, while one starting at -1 is reported.
                if (bounds.X < rootBounds.X - 0.5 || bounds.Y < rootBounds.Y - 0.5
                    || bounds.X + bounds.Width > rootBounds.X + rootBounds.Width + 0.5
                    || bounds.Y + bounds.Height > rootBounds.Y + rootBounds.Height + 0.5)
                {
                    offenders.Add($"{element.GetType().Name} \"{element.Name}\" at {bounds.X:0.#},{bounds.Y:0.#},{bounds.Width:0.#}x{bounds.Height:0.#}");
                }
            }

            CollectOutOfBoundsDescendants(root, child, rootBounds, offenders);
        }
    }

    /// <summary>The first element of <paramref name="node"/>'s whole subtree, itself included, whose own <see cref="FrameworkElement.Name"/> is <paramref name="name"/>.</summary>
    private static FrameworkElement? FindNamedElement(DependencyObject node, string name)
    {
        // Unlike FindDescendant, the node itself is tested first, and the name must match exactly,
        // case included.
        if (node is FrameworkElement { Name: var elementName } element && elementName == name)
        {
            return element;
        }

        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
        {
            if (FindNamedElement(VisualTreeHelper.GetChild(node, index), name) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    private static async Task AddCostSheetComponentChecksAsync(Func<string, Func<Task<string?>>, Task> checkAsync, IServiceProvider services)
    {
        // The same runner shape as the controls checks, with the service provider passed through
        // to each cost-sheet check.
        await checkAsync("costsheets.a-base-sheet-is-an-ingredient-and-its-new-version-is-offered", () => BaseSheetIsAnIngredientAsync(services));
        await checkAsync("costsheets.a-complement-is-used-before-it-is-published-and-frozen-with-its-user", () => ComplementIsFrozenByItsUserAsync(services));
    }
}
