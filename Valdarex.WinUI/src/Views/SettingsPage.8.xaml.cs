using Valdarex.WinUI.Controls;
using Valdarex.WinUI.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Velopack;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
}
