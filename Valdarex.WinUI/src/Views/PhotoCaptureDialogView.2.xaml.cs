/*
 * Constructor for a partial XAML user control; it only builds the control's element tree from its
 * markup through InitializeComponent, adding no behaviour of its own.
 */
using Valdarex.Ui.Core.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Capture;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Valdarex.WinUI.Views;

public sealed partial class PhotoCaptureDialogView : UserControl
{
    public PhotoCaptureDialogView()
    {
        this.InitializeComponent();
    }
}
