using Valdarex.WinUI.Navigation;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// A navigation frame that shows nothing: it records each page type and view model it is asked
/// to navigate to.
/// </summary>
public sealed class RecordingFrame : INavigationFrame
{
    public List<Type> Pages { get; } = [];

    public List<object> ViewModels { get; } = [];

    public Type CurrentPageType => Pages.Count == 0 ? typeof(object) : Pages[^1];

    public int NavigationCount => Pages.Count;

    public void Navigate(Type pageType, object viewModel)
    {
        Pages.Add(pageType);
        ViewModels.Add(viewModel);
    }
}
