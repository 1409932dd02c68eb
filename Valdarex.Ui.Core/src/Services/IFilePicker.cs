/*
 * File dialogs for opening, saving and choosing a folder; only the open dialog accepts a starting
 * directory.
 */
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IFilePicker
{
    Task<string> PickFileToOpenAsync(string filter, string? initialDirectory = null);

    Task<string> PickFileToSaveAsync(string filter, string suggestedFileName);

    Task<string> PickFolderAsync();
}
