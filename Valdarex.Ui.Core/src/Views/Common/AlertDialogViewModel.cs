using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Common;

/// <summary>
/// In-app alert with a message and a single confirmation button, opened as a normal
/// <see cref="IDialogViewModel"/>.
/// </summary>
public partial class AlertDialogViewModel : ObservableObject, IDialogViewModel
{
    public event Action<bool>? RequestClose;

    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private string _okLabel = string.Empty;

    public void Initialize(string message, string okLabel)
    {
        Message = message;
        OkLabel = okLabel;
    }

    [RelayCommand]
    private void Ok() => RequestClose?.Invoke(true);
}
