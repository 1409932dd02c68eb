namespace Valdarex.WinUI.Views;

/// <summary>
/// Settings → tabs (General / POS / Purchases / Cost sheets / Devices / Users / Audit / License / Backup / Updates).
/// </summary>
public sealed partial class SettingsPage : ViewModelPage
{
}
