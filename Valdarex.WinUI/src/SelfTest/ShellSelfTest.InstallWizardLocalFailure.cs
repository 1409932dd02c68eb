/*
 * Walks a freshly created install wizard through its local-setup path with real UI invocations,
 * checking at each stage both the view model's step and the step panel the view shows. It starts
 * at the mode choice and proves that an empty business name is refused without moving on. It then
 * types a name through the bound text box, fills the admin fields on the view model, confirms the
 * local form and lands on licence activation, where the request code is decoded and compared with
 * what is shown, before going back. Each failed expectation returns its own message; null means
 * every step held.
 */
using System;
using System.Threading.Tasks;
using Valdarex.Licensing;
using Valdarex.Ui.Core.Views.Install;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Views;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Walks a clean instance's install wizard through the local path up to
    /// license activation and back. Returns the first failure, or null.
    /// </summary>
    private static async Task<string?> InstallWizardLocalFailureAsync(InstallWizardViewModel vm, InstallWizardContent view)
    {
        if (vm.Step != InstallWizardStep.ChooseMode)
            return $"a clean instance opened the wizard on {vm.Step}, expected ChooseMode";

        // The view is checked separately from the view model, so a step that advances in state but
        // shows the wrong panel still fails.
        if (StepVisibilityFailure(view, "ChooseMode") is { } chooseModeFailure) return chooseModeFailure;

        if (await InvokeAsync(view, "ModeLocalCard") is { } localCardFailure) return localCardFailure;

        if (!await WaitUntilAsync(() => vm.Step == InstallWizardStep.InstanceName, 2))
            return "choosing Local on a clean instance did not ask for the business name";

        if (StepVisibilityFailure(view, "InstanceName") is { } instanceNameFailure) return instanceNameFailure;

        if (FindNamedElement(view, "InstanceNameBox") is not FormTextBox nameBox)
            return "the instance-name step has no InstanceNameBox";

        // Continue is pressed with the box still empty on purpose: the wizard must set
        // ErrorMessage and stay on InstanceName.
        if (await InvokeAsync(view, "InstanceNameContinue") is { } emptyContinueFailure) return emptyContinueFailure;

        if (!await WaitUntilAsync(() => !string.IsNullOrEmpty(vm.ErrorMessage), 2))
            return "an empty business name raised no error";

        if (vm.Step != InstallWizardStep.InstanceName)
            return "an empty business name moved on";

        // Assigning Text stands for typing; the wait proves the binding copied it into
        // InstanceNameInput within two seconds.
        nameBox.Text = "Guard business";
        if (!await WaitUntilAsync(() => vm.InstanceNameInput == "Guard business", 2))
            return "the name box is not bound to the ViewModel";

        if (await InvokeAsync(view, "InstanceNameContinue") is { } continueFailure) return continueFailure;

        if (!await WaitUntilAsync(() => vm.Step == InstallWizardStep.Local, 2))
            return "naming the business did not move to the local form";

        if (vm.OrganizationName != "Guard business")
            return $"the organization name was not proposed from the instance name (\"{vm.OrganizationName}\")";

        // The admin fields are set on the view model directly, not through the form; only the
        // Local panel's visibility is awaited before confirming.
        vm.AdminName = "Guard admin";
        vm.AdminEmail = "guard@example.test";
        vm.AdminPassword = "123456789";
        if (!await WaitUntilAsync(() => StepVisibilityFailure(view, "Local") is null, 2))
            return "the local step never showed";

        if (await InvokeAsync(view, "LocalActionsConfirm") is { } confirmFailure) return confirmFailure;

        if (!await WaitUntilAsync(() => vm.Step == InstallWizardStep.Activation, 2))
            return "a valid form without a license did not open the activation step";

        if (StepVisibilityFailure(view, "Activation") is { } activationFailure) return activationFailure;

        if (!vm.RequestCode.StartsWith("BLR1.", StringComparison.Ordinal))
            return $"the request code is \"{vm.RequestCode}\", expected one starting with BLR1.";

        // Decoding must succeed and yield a non-empty organization id and at least one fingerprint
        // entry; any one of the three failing gives the same message.
        if (!LicenseRequestCode.TryDecode(vm.RequestCode, out var organizationId, out var fingerprint)
            || organizationId == Guid.Empty
            || fingerprint.Count == 0)
            return "the request code does not carry an organization and the machine's fingerprint";

        if (FindNamedElement(view, "RequestCodeBox") is not FormTextBox { Text: { Length: > 0 } shownCode }
            || shownCode != vm.RequestCode)
            return "the activation step does not show the request code";

        if (await InvokeAsync(view, "ActivationActionsBack") is { } backFailure) return backFailure;

        // Going back from activation must land on Local, the form, and not on an earlier step.
        return await WaitUntilAsync(() => vm.Step == InstallWizardStep.Local, 2)
            ? null
            : "Atras from the activation did not return to the form";
    }
}
