/*
 * Stands in for Valdarex.WinUI's WinUiFilePicker (IFilePicker): the user types the path instead of choosing it
 * in a file dialog. An empty line is a cancelled dialog (null), as the dialog's Cancel is.
 */
using Valdarex.Ui.Core.Services;

namespace Valdarex.HeadlessShell;

public sealed class ConsoleFilePicker(HeadlessTerminal terminal) : IFilePicker
{
    public Task<string> PickFileToOpenAsync(string filter, string? initialDirectory = null) =>
        Task.FromResult(AskPath($"file to open ({filter})"));

    public Task<string> PickFileToSaveAsync(string filter, string suggestedFileName) =>
        Task.FromResult(AskPath($"file to save ({filter}, e.g. {suggestedFileName})"));

    public Task<string> PickFolderAsync() =>
        Task.FromResult(AskPath("folder"));

    private string AskPath(string what)
    {
        var line = terminal.Ask($"{what}, empty to cancel: ")?.Trim();
        return string.IsNullOrEmpty(line) ? null! : Path.GetFullPath(line);
    }
}
