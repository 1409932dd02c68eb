using Valdarex.Licensing.Models;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The one decision the desktop makes at launch: a valid licence or not. A
/// licence that is present but not valid counts as not installed.
/// </summary>
public static class StartupGate
{
    /// <summary>True when launch must start at activation rather than sign-in.</summary>
    public static bool RequiresActivation(LicenseValidationResult result) => !result.IsValid;
}
