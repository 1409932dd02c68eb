using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Infrastructure.Auth;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.Nomenclators;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.SelfTest;

// A repeat, out of the build: the rest of it moved into ShellSelfTest.PurchasesEditorAndQuantities, which
// builds; ShellSelfTest.RecoveryCodeCard holds ToggleCheckBox and ShellSelfTest.cs RecoveryProbeName.
public static partial class ShellSelfTest
{
    /// <summary>Toggles a CheckBox through its automation peer - the same path a cashier takes.</summary>
    private static string? ToggleCheckBox(FrameworkElement root, string automationId)
    {
        var box = FindAllDescendants<CheckBox>(root).FirstOrDefault(c => AutomationProperties_Id(c) == automationId);
        if (box == null)
        {
            return "no check box with id " + automationId;
        }

        if (FrameworkElementAutomationPeer.CreatePeerForElement(box)
            .GetPattern(PatternInterface.Toggle) is not IToggleProvider toggle)
        {
            return automationId + " exposes no Toggle pattern";
        }

        toggle.Toggle();
        return null;
    }

    private const string RecoveryProbeName = "Selftest Rita";

}
