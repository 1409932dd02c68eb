/*
 * Backs a yes/no confirmation dialog: Initialize fills the bound message, confirm-button label and
 * danger flag, and the Confirm and Cancel commands raise RequestClose with true or false so the
 * host can close the dialog and act on the choice.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Common;

public partial class ConfirmDialogViewModel : ObservableObject, IDialogViewModel
{
    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _confirmLabel = string.Empty;

    [ObservableProperty]
    private bool _isDanger;

    public event Action<bool>? RequestClose;

    public void Initialize(string message, string confirmLabel, bool isDanger)
    {
        Message      = message;
        ConfirmLabel = confirmLabel;
        IsDanger     = isDanger;
    }

    [RelayCommand]
    private void Confirm() => RequestClose?.Invoke(true);

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
