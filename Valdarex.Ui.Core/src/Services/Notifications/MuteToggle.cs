using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Services.Notifications;

/// <summary>
/// One toggle of the mute menu — the un-muted stance (on means the
/// alert is received). The label is already localised.
/// </summary>
public partial class MuteToggle(string alertKey, string label, bool isOn) : ObservableObject
{
    public string AlertKey { get; } = alertKey;
    public string Label { get; } = label;

    [ObservableProperty] private bool _isOn = isOn;

    [RelayCommand]
    private void Toggle() => IsOn = !IsOn;
}
