/*
 * The base of the paged list screens. A derived screen loads one page in LoadPageAsync and reports
 * how many rows it loaded and how many match in all; the base keeps Skip, TotalCount and the pager
 * state (CurrentPage, PageCount, RangeText, GoToPageCommand). Properties named in AutoReload reload
 * page 1 when they change, once MarkInitialized has been called. Loads run one at a time and the
 * last one asked for wins.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Mvvm;

/// <summary>A list screen that shows its rows one page at a time.</summary>
public abstract partial class PagedListViewModelBase : ObservableObject, IRemoteChangesAware
{
    private readonly HashSet<string> _reloadOn = new(StringComparer.Ordinal);
    private readonly SerialReload _loads = new();
    private bool _initialized;
    private int _pageStart;

    protected PagedListViewModelBase(int pageSize, ILocalizationService loc)
    {
        PageSize = pageSize;
        Loc = loc;
    }

    protected ILocalizationService Loc { get; }

    /// <summary>Rows asked for per page.</summary>
    protected int PageSize { get; }

    [ObservableProperty] private bool _isLoading;

    /// <summary>Rows that match in all, over every page.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageCount), nameof(RangeText))]
    private int _totalCount;

    /// <summary>Offset of the next page: the first row of the page shown plus the rows loaded.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RangeText))]
    private int _skip;

    /// <summary>The page shown, from 1.</summary>
    public int CurrentPage => _pageStart / PageSize + 1;

    public int PageCount => Math.Max(1, (TotalCount + PageSize - 1) / PageSize);

    /// <summary>"first–last / total" of the rows shown; empty when nothing matches.</summary>
    public string RangeText => TotalCount <= 0 || Skip <= _pageStart
        ? string.Empty
        : string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_Common_PageRange"), _pageStart + 1, Skip, TotalCount);

    /// <summary>Loads the page that starts at <paramref name="skip"/>; with <paramref name="append"/>
    /// false it replaces the rows shown. Returns the rows loaded and the total that match.</summary>
    protected abstract Task<(int Loaded, int Total)> LoadPageAsync(int skip, bool append);

    /// <summary>Reloads page 1 whenever one of these properties changes (after MarkInitialized).</summary>
    protected void AutoReload(params string[] propertyNames)
    {
        foreach (var name in propertyNames) _reloadOn.Add(name);
    }

    /// <summary>From now on a change of an AutoReload property reloads the list.</summary>
    protected void MarkInitialized() => _initialized = true;

    /// <summary>Loads page 1 again.</summary>
    protected Task ResetAndLoadAsync() => LoadAsync(0);

    [RelayCommand]
    private Task GoToPageAsync(int page)
    {
        var target = Math.Clamp(page, 1, PageCount);
        return LoadAsync((target - 1) * PageSize);
    }

    private Task LoadAsync(int start) => _loads.RunLatest(async () =>
    {
        IsLoading = true;
        try
        {
            var (loaded, total) = await LoadPageAsync(start, append: false);
            _pageStart = start;
            TotalCount = total;
            Skip = start + loaded;
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(RangeText));
        }
        finally
        {
            IsLoading = false;
        }
    });

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (_initialized && e.PropertyName is { } name && _reloadOn.Contains(name))
            _ = ResetAndLoadAsync();
    }

    public virtual bool CanReloadAfterRemoteChanges => _initialized;

    /// <summary>Reloads the page shown, keeping the filters and the page.</summary>
    public Task ReloadAfterRemoteChangesAsync() => LoadAsync(_pageStart);
}
