using Valdarex.Ui.Core.Services;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// The navigation a window under check is handed instead of the app's: it shows nothing and records, in
    /// order, what it was asked to open ("shell", "login", "console", or the view model's type name).
    /// </summary>
    private sealed class RecordingNavigation : INavigationService
    {
        public List<string> Calls { get; } = new();

        public void NavigateTo<TViewModel>() where TViewModel : class => NavigateTo(typeof(TViewModel));

        public void NavigateTo(Type viewModelType) => Calls.Add(viewModelType.Name);

        public void ShowShell() => Calls.Add("shell");

        public void ShowLogin() => Calls.Add("login");

        public void ReloadShell(Type screen, string announcement) => Calls.Add("shell:" + screen.Name);

        public void ShowOperatorConsole() => Calls.Add("console");
    }
}
