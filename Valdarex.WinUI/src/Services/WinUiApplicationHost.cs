/*
 * The host operations screens call on, for the WinUI shell: text goes to the Windows clipboard,
 * and shutting down exits the application. The host registers itself as Current when the
 * container creates it, for the views that are made by XAML and have no container to ask.
 */
using Valdarex.Ui.Core.Services;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;

namespace Valdarex.WinUI.Services;

public sealed class WinUiApplicationHost : IApplicationHost
{
    public WinUiApplicationHost() => Current = this;

    /// <summary>The host the container made, or null before it has made one.</summary>
    public static WinUiApplicationHost? Current { get; private set; }

    /// <summary>Where copied text goes: the Windows clipboard unless replaced.</summary>
    public Action<string> ClipboardWriter { get; set; } = WriteToClipboard;

    public void CopyToClipboard(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ClipboardWriter(text);
    }

    public void Shutdown() => Application.Current.Exit();

    private static void WriteToClipboard(string text)
    {
        var data = new DataPackage();
        data.SetText(text);
        Clipboard.SetContent(data);
    }
}
