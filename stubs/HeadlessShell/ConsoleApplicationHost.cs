/*
 * Stands in for Valdarex.WinUI's WinUiApplicationHost (IApplicationHost): there is no clipboard here, so the
 * text to copy is written out for the user to copy; Shutdown ends the shell's input loop.
 */
using Valdarex.Ui.Core.Services;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleApplicationHost(HeadlessTerminal terminal) : IApplicationHost
{
    public void CopyToClipboard(string text) => terminal.WriteLine($"(to copy) {text}");

    public void Shutdown() => terminal.Close();
}
