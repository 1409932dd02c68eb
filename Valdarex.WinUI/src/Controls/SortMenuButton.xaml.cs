using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A report's sort picker: a drop-down of <see cref="SortOptions"/>; choosing one writes <see cref="SelectedSort"/> back.
/// </summary>
public sealed partial class SortMenuButton : UserControl
{
    public SortMenuButton() => InitializeComponent();

    /// <summary>The sort options (<see cref="SortOption"/>) the report offers.</summary>
    public System.Collections.IEnumerable? SortOptions
    {
        get => (System.Collections.IEnumerable?)GetValue(SortOptionsProperty);
        set => SetValue(SortOptionsProperty, value);
    }

    public static readonly DependencyProperty SortOptionsProperty =
        DependencyProperty.Register(nameof(SortOptions), typeof(System.Collections.IEnumerable), typeof(SortMenuButton), new PropertyMetadata(null));

    /// <summary>The chosen option. Two-way.</summary>
    public SortOption? SelectedSort
    {
        get => (SortOption?)GetValue(SelectedSortProperty);
        set => SetValue(SelectedSortProperty, value);
    }

    public static readonly DependencyProperty SelectedSortProperty =
        DependencyProperty.Register(nameof(SelectedSort), typeof(SortOption), typeof(SortMenuButton), new PropertyMetadata(null));

    public string SelectedLabel(SortOption? selected) => selected?.Label ?? string.Empty;

    /// <summary>The menu is rebuilt each time it opens, so it follows the options as they are now.</summary>
    private void SortMenu_Opening(object? sender, object e)
    {
        SortMenu.Items.Clear();
        foreach (var option in SortOptions?.OfType<SortOption>() ?? Enumerable.Empty<SortOption>())
        {
            var item = new ToggleMenuFlyoutItem { Text = option.Label, IsChecked = Equals(option, SelectedSort) };
            item.Click += (_, _) => SelectedSort = option;
            SortMenu.Items.Add(item);
        }
    }
}
