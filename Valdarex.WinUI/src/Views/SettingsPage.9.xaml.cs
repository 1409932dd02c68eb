using Windows.ApplicationModel.Resources;
using Windows.Security.Credentials;
using Valdarex.Audit;
using Valdarex.Finance;
using Valdarex.WinUI.Services;
using Valdarex.WinUI.Themes;
using Valdarex.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
}
