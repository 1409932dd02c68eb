using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.Login;

/// <summary>
/// One selectable account in the Login screen's single-line list — the demo
/// profiles and the real users share it.
///
/// A plain observable model, deliberately NOT a <c>ViewModelBase</c>: it only
/// carries state that <see cref="LoginViewModel"/> coordinates. Because it is
/// observable, the row highlight (<see cref="IsSelected"/>), password box
/// (<see cref="Password"/>) and error caption (<see cref="ErrorMessage"/>)
/// bind straight to the UI.
/// </summary>
public partial class LoginAccountOption : ObservableObject
{
    /// <summary>Size of the coloured avatar palette a row's mark is drawn from.</summary>
    public const int AvatarPaletteSize = 6;

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _pinLocked;

    public LoginAccountOption(Guid userId, string name, string email, string roleLabel, bool hasPin = false, int pinLength = 0)
    {
        UserId = userId;
        Name = name;
        Email = email;
        RoleLabel = roleLabel;
        HasPin = hasPin;
        PinLength = pinLength;
        // A stable, id-derived avatar colour and initials — computed once, so a
        // row keeps its identity between loads and never flickers as the
        // observable sub-state above changes.
        AvatarIndex = (int)(BitConverter.ToUInt32(userId.ToByteArray(), 12) % AvatarPaletteSize);
        Initials = InitialsOf(name);
        _password = string.Empty;
        _errorMessage = string.Empty;
    }

    public Guid UserId { get; }
    public string Name { get; }
    public string Email { get; }
    public string RoleLabel { get; }
    public bool HasPin { get; }
    public int PinLength { get; }
    public int AvatarIndex { get; }
    public string Initials { get; }

    private static string InitialsOf(string fullName)
    {
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant(),
        };
    }
}
