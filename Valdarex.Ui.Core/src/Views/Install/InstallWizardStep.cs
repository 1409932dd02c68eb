/*
 * Seven install wizard steps, from choosing a mode to showing a recovery code.
 */
namespace Valdarex.Ui.Core.Views.Install;

/// <summary>
/// Which step of the install wizard is showing.
/// </summary>
public enum InstallWizardStep
{
    ChooseMode,
    InstanceName,
    Local,
    Connected,
    ChooseOrganization,
    Activation,
    RecoveryCode,
}
