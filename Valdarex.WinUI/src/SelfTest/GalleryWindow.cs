/*
 * Nests, inside the gallery self-test window, a minimal dialog view model that meets the
 * IDialogViewModel contract with only a RequestClose event and an empty parameterless constructor,
 * so no setup happens on creation.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using WinRT.Interop;

namespace Valdarex.WinUI.SelfTest;

/// <summary>The widget-gallery self-test window.</summary>
public sealed partial class GalleryWindow : Window
{
    /// <summary>The drawer ViewModel for the gallery.</summary>
    private sealed class GalleryDrawerViewModel : Valdarex.Ui.Core.Services.IDialogViewModel
    {
        public event System.Action<bool>? RequestClose;
        public GalleryDrawerViewModel() { }
    }
}
