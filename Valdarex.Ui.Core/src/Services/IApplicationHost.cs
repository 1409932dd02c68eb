/*
 * Host operations screens call on: copying text to the clipboard and shutting down.
 */
namespace Valdarex.Ui.Core.Services;

public interface IApplicationHost
{
    void CopyToClipboard(string text);

    void Shutdown();
}
