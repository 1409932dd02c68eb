namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Contract between a view model and the dialog chrome hosting it. The host
/// doesn't know what's being edited — it listens to <see cref="RequestClose"/>
/// to hear the outcome.
/// </summary>
public interface IDialogViewModel
{
    event Action<bool>? RequestClose;

    /// <summary>
    /// Whether the dialog carries values that would be lost if discarded. The
    /// host can turn this into a "¿Descartar cambios?" prompt on close; false
    /// keeps closing instant. Default false, so nothing changes unless a
    /// dialog opts in.
    /// </summary>
    bool HasUnsavedChanges => false;
}
