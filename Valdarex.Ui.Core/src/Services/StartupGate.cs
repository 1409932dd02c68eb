using Valdarex.Licensing.Models;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The startup gate: decides from the boot-time license validation whether
/// activation is required.
/// </summary>
/// <remarks>
/// The gate recomputes from <see cref="LicenseValidationResult.IsValid"/> at every
/// boot instead of reading a persisted flag: its truth lives in the license
/// service.
/// </remarks>
public static class StartupGate
{
    /// <summary>True when the boot-time validation did not end valid.</summary>
    public static bool RequiresActivation(LicenseValidationResult result)
        => !result.IsValid;
}
