namespace Valdarex.WinUI.Navigation;

/// <summary>
/// Maps a view-model type to the WinUI page type <c>Frame.Navigate</c> shows for it.
/// Pages are registered explicitly, one call per view model.
/// </summary>
public sealed class ViewRegistry
{
    private readonly Dictionary<Type, Type> _pagesByViewModel = [];

    public void Register<TViewModel, TPage>()
        => _pagesByViewModel[typeof(TViewModel)] = typeof(TPage);

    public bool Knows(Type viewModelType) => _pagesByViewModel.ContainsKey(viewModelType);

    public IReadOnlyCollection<Type> KnownViewModels => _pagesByViewModel.Keys;

    public Type PageFor(Type viewModelType)
        => _pagesByViewModel.TryGetValue(viewModelType, out var page)
            ? page
            : throw new InvalidOperationException($"No WinUI page is registered for {viewModelType.Name}. Register it in App.ConfigureViews.");
}
