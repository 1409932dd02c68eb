/*
 * Shows WinRT open, save and folder pickers and returns the chosen path, or null when the picker
 * returns no item. Each method builds its picker, parents it to the presenter's current window
 * through Handle before showing it, then awaits the user's pick. The caller's pipe-separated
 * filter goes through FileFilter: open dialogs get one flat extension list, save dialogs get
 * labelled choices.
 */
using Valdarex.WinUI.Shell;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Valdarex.WinUI.Services.Files;

/// <summary>Windows <see cref="Ui.Core.Services.IFilePicker"/>: WinRT
/// <c>FileOpenPicker</c>/<c>FileSavePicker</c>/<c>FolderPicker</c>, parented to the presenter's
/// current window through <c>InitializeWithWindow.Initialize</c>.</summary>
public sealed class WinUiFilePicker : Ui.Core.Services.IFilePicker
{
    private readonly WinUiShellPresenter _presenter;

    public WinUiFilePicker(WinUiShellPresenter presenter)
    {
        _presenter = presenter;
    }

    public async Task<string?> PickFileToOpenAsync(string filter, string? initialDirectory = null)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // Parenting must happen before the pick call; Handle throws InvalidOperationException when
        // the presenter has no current window, so no dialog opens.
        InitializeWithWindow.Initialize(picker, Handle());
        foreach (string extension in FileFilter.ForOpen(filter))
        {
            // "*" is the catch-all file type and is passed to the dialog as is.
            picker.FileTypeFilter.Add(extension);
        }

        StorageFile? file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    public async Task<string?> PickFileToSaveAsync(string filter, string suggestedFileName)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedFileName),
        };
        InitializeWithWindow.Initialize(picker, Handle());
        foreach (FileFilterChoice choice in FileFilter.ForSave(filter, suggestedFileName))
        {
            picker.FileTypeChoices.Add(choice.Label, choice.Extensions.ToList());
        }

        StorageFile? file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    public async Task<string?> PickFolderAsync()
    {
        // A single "*" entry is set on the folder picker's file-type filter.
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder, FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, Handle());
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }

    private IntPtr Handle()
        => WindowNative.GetWindowHandle(
            _presenter.CurrentWindow ?? throw new InvalidOperationException("No window is showing, so there is nothing to parent a file picker to."));
}
