/*
 * A WinUI paging control that turns a current page and a page count into a bindable list of page
 * entries plus derived navigation state. Setting CurrentPage or PageCount runs Rebuild, which
 * refills Pages and recomputes the read-only flags and neighbouring page numbers. The constructor
 * runs Rebuild once so the defaults (page 1 of 1) are reflected before any property changes.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace Valdarex.WinUI.Controls;

public sealed partial class Pager : UserControl
{
    public Pager()
    {
        this.InitializeComponent();
        // Called after InitializeComponent, because property-changed callbacks do not fire for
        // default values, so Pages would otherwise start empty.
        Rebuild();
    }

    /// <summary>
    /// Out-of-range values are not rejected; Rebuild clamps them to 1..PageCount, so the stored
    /// value can differ from the highlighted entry.
    /// </summary>
    public static readonly DependencyProperty CurrentPageProperty = DependencyProperty.Register(
        nameof(CurrentPage), typeof(int), typeof(Pager), new PropertyMetadata(1, (d, _) => ((Pager)d).Rebuild()));

    public int CurrentPage
    {
        get => (int)GetValue(CurrentPageProperty);
        set => SetValue(CurrentPageProperty, value);
    }

    /// <summary>
    /// A count of zero or less is treated as one page by Rebuild.
    /// </summary>
    public static readonly DependencyProperty PageCountProperty = DependencyProperty.Register(
        nameof(PageCount), typeof(int), typeof(Pager), new PropertyMetadata(1, (d, _) => ((Pager)d).Rebuild()));

    public int PageCount
    {
        get => (int)GetValue(PageCountProperty);
        set => SetValue(PageCountProperty, value);
    }

    public static readonly DependencyProperty RangeTextProperty = DependencyProperty.Register(
        nameof(RangeText), typeof(string), typeof(Pager), new PropertyMetadata(string.Empty));

    public string RangeText
    {
        get => (string)GetValue(RangeTextProperty);
        set => SetValue(RangeTextProperty, value);
    }

    public static readonly DependencyProperty GoToPageCommandProperty = DependencyProperty.Register(
        nameof(GoToPageCommand), typeof(ICommand), typeof(Pager), new PropertyMetadata(null));

    public ICommand? GoToPageCommand
    {
        get => (ICommand?)GetValue(GoToPageCommandProperty);
        set => SetValue(GoToPageCommandProperty, value);
    }

    public static readonly DependencyProperty ShowPagerProperty = DependencyProperty.Register(
        nameof(ShowPager), typeof(bool), typeof(Pager), new PropertyMetadata(false));

    /// <summary>
    /// This and the later properties with private setters are written only by Rebuild and are meant
    /// for bindings to read.
    /// </summary>
    public bool ShowPager
    {
        get => (bool)GetValue(ShowPagerProperty);
        private set => SetValue(ShowPagerProperty, value);
    }

    public static readonly DependencyProperty CanGoPrevProperty = DependencyProperty.Register(
        nameof(CanGoPrev), typeof(bool), typeof(Pager), new PropertyMetadata(false));

    public bool CanGoPrev
    {
        get => (bool)GetValue(CanGoPrevProperty);
        private set => SetValue(CanGoPrevProperty, value);
    }

    public static readonly DependencyProperty CanGoNextProperty = DependencyProperty.Register(
        nameof(CanGoNext), typeof(bool), typeof(Pager), new PropertyMetadata(false));

    public bool CanGoNext
    {
        get => (bool)GetValue(CanGoNextProperty);
        private set => SetValue(CanGoNextProperty, value);
    }

    public static readonly DependencyProperty PrevPageProperty = DependencyProperty.Register(
        nameof(PrevPage), typeof(int), typeof(Pager), new PropertyMetadata(1));

    public int PrevPage
    {
        get => (int)GetValue(PrevPageProperty);
        private set => SetValue(PrevPageProperty, value);
    }

    public static readonly DependencyProperty NextPageProperty = DependencyProperty.Register(
        nameof(NextPage), typeof(int), typeof(Pager), new PropertyMetadata(1));

    public int NextPage
    {
        get => (int)GetValue(NextPageProperty);
        private set => SetValue(NextPageProperty, value);
    }

    /// <summary>
    /// Cleared and refilled on every rebuild, one entry per page, with exactly one entry marked
    /// current.
    /// </summary>
    public ObservableCollection<PagerEntry> Pages { get; } = new();

    /// <summary>
    /// Converts the boolean flags to Visibility for use in bindings.
    /// </summary>
    public Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private void Rebuild()
    {
        // Example: PageCount 0 and CurrentPage 5 give total 1 and current 1, so ShowPager,
        // CanGoPrev and CanGoNext are all false.
        var total = Math.Max(PageCount, 1);
        var current = Math.Clamp(CurrentPage, 1, total);
        Pages.Clear();
        for (var i = 1; i <= total; i++)
            Pages.Add(new PagerEntry(i, i == current));

        ShowPager = total > 1;
        CanGoPrev = current > 1;
        CanGoNext = current < total;
        // At the edges these equal the current page; with PageCount 5 and CurrentPage 3, PrevPage
        // is 2 and NextPage is 4.
        PrevPage = Math.Max(current - 1, 1);
        NextPage = Math.Min(current + 1, total);
    }
}
