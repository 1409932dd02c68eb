/*
 * Implements the scripted and recording service doubles and the fixture records that the shell
 * self-test probes build on. The recording types (launcher, startup screens, navigation) keep what
 * they were asked to do in public lists or counters instead of acting on it. A probe can therefore
 * call the code under test and then read those requests back. FakeLicenseState turns each Activate
 * call into a fixed success or failure and raises Changed. NomenclatorsMount owns a probe window,
 * its navigation service and a DI scope, and tears them down in a set order. The remaining records
 * bundle what a probe set up so it can be handed around and cleaned up together.
 */
using Valdarex.Licensing;
using Valdarex.Licensing.Models;
using Valdarex.Purchasing.Abstractions;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Infrastructure.Instances;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.Ui.Core.Views.POS;
using Valdarex.WinUI.Navigation;
using Valdarex.WinUI.Shell;
using Valdarex.WinUI.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    /// <summary>
    /// Instance service whose folders live under the temp directory, so a probe never
    /// touches a real instance's data.
    /// </summary>
    private sealed partial class FakeInstances : IInstanceService
    {
        /// <summary>
        /// Each instance gets its own subfolder named by its Id in "N" format (32 hex digits, no
        /// dashes), so two instances that once shared a name still map to different folders.
        /// </summary>
        public string FolderOf(InstanceInfo instance) =>
            Path.Combine(Path.GetTempPath(), "valdarex-selftest-fake", instance.Id.ToString("N"));

        /// <summary>
        /// Raised by Create and RenameCurrent in the other part of this class only after the list
        /// has changed, so a handler that reads All() or Current sees the new state.
        /// </summary>
        public event EventHandler? Changed;
    }

    /// <summary>
    /// Records every instance it was told to open instead of opening it, so the
    /// probe can assert on the request without replacing the running process.
    /// </summary>
    private sealed class RecordingLauncher : IInstanceLauncher
    {
        /// <summary>
        /// Entries are appended in call order and never removed, so Opened[0] is the first request
        /// and Count tells how many opens were asked for.
        /// </summary>
        public List<(InstanceInfo Instance, bool CloseThisWindow)> Opened { get; } = new();

        public void Open(InstanceInfo instance, bool closeThisWindow) =>
            Opened.Add((instance, closeThisWindow));
    }

    /// <summary>
    /// Scripted license state: <see cref="Activate"/> succeeds for <see cref="GoodToken"/>
    /// and refuses any other paste.
    /// </summary>
    private sealed class FakeLicenseState : ILicenseStateService
    {
        /// <summary>
        /// Compared with ordinal == against the whole pasted text, so surrounding whitespace or a
        /// change of case makes Activate fail.
        /// </summary>
        public const string GoodToken = "good-token";

        public FakeLicenseState(LicenseValidationResult initial) => Current = initial;

        public LicenseValidationResult Current { get; private set; }
        /// <summary>
        /// Counts every Activate call, successful or not, so a probe can tell whether the code
        /// under test tried to activate at all.
        /// </summary>
        public int ActivateCalls { get; private set; }

        public event Action? Changed;

        public LicenseValidationResult Activate(string licenseJson)
        {
            ActivateCalls++;
            // Current is replaced before Changed fires, so a handler that reads Current sees the
            // new result; any paste other than GoodToken reports Tampered, not NotActivated.
            Current = licenseJson == GoodToken
                ? LicenseValidationResult.Ok(new LicenseToken { Customer = "Guard customer", Features = ["pos"] })
                : LicenseValidationResult.Fail(LicenseStatus.Tampered, "The pasted licence is not valid.");
            Changed?.Invoke();
            return Current;
        }

        /// <summary>
        /// A starting state for probes of an unactivated install: Current is already a NotActivated
        /// failure and ActivateCalls is zero.
        /// </summary>
        public static FakeLicenseState NotActivated() =>
            new(LicenseValidationResult.Fail(LicenseStatus.NotActivated, "No license activated."));
    }

    /// <summary>
    /// Records each startup screen requested, in call order, as one of the strings "activation",
    /// "wizard", "shell" or "login".
    /// </summary>
    private sealed class RecordingScreens : IStartupScreens
    {
        public List<string> Opened { get; } = [];
        /// <summary>
        /// Keeps the callback handed to ShowActivation so a probe can invoke it itself to act out a
        /// finished activation; a later ShowActivation call replaces it.
        /// </summary>
        public Action? OnActivated { get; private set; }
        public void ShowActivation(Action onActivated) { Opened.Add("activation"); OnActivated = onActivated; }
        public void ShowInstallWizard() { Opened.Add("wizard"); }
        public void ShowShell() { Opened.Add("shell"); }
        public void ShowLogin() { Opened.Add("login"); }
    }

    /// <summary>
    /// Counts <see cref="ShowShell"/> calls; every other navigation is a no-op.
    /// </summary>
    private sealed class NoShellNavigation : INavigationService
    {
        /// <summary>
        /// Incremented only by ShowShell; the NavigateTo overloads and ShowLogin leave no trace.
        /// </summary>
        public int ShellCalls { get; private set; }

        public void NavigateTo<TViewModel>() where TViewModel : class { }

        public void NavigateTo(Type viewModelType) { }

        public void ShowShell() => ShellCalls++;

        public void ShowLogin() { }
    }

    /// <summary>
    /// Groups what a nomenclators probe mounted so that a single Dispose tears it down; Page is
    /// only carried here and is not disposed.
    /// </summary>
    private sealed class NomenclatorsMount : IDisposable
    {
        public required Window Window { get; init; }
        public required Frame Frame { get; init; }
        public required ShellViewModel Shell { get; init; }
        public required WinUiNavigationService Navigation { get; init; }
        public required IServiceScope Scope { get; init; }
        public NomencladoresPage? Page { get; init; }

        // Cleared before the window closes, so the navigation service does not keep
        // the probe window's Frame as its target once the window is gone.
        public void Dispose()
        {
            Navigation.ClearFrame();
            Window.Close();
            // The scope goes last, after the window has closed.
            Scope.Dispose();
        }
    }

    /// <summary>
    /// Every member is nullable, so a mount can return whichever parts it reached together with a
    /// Failure text.
    /// </summary>
    private sealed record PosTapMount(
        PosPage? Page,
        PosViewModel? Vm,
        ItemsRepeater? Repeater,
        string? Failure);

    /// <summary>
    /// The repository scope and the shell scope are held separately so each can be disposed on its
    /// own; Shell and Editor may be null.
    /// </summary>
    private sealed record PurchasesEditorFixture(
        Window Window,
        PurchasesPage Page,
        WinUiNavigationService Navigation,
        IServiceScope RepoScope,
        IServiceScope ShellScope,
        ShellViewModel? Shell,
        IPackageRepository PackageRepo,
        IPurchaseExpenseConceptRepository ConceptRepo,
        Package Package,
        PurchaseExpenseConcept Concept,
        Valdarex.Catalog.Entities.Product Product,
        Valdarex.Ui.Core.Views.Purchases.PackageItemsEditorViewModel? Editor);

    private sealed partial record LoginRig(
        Window Window,
        Frame Frame,
        LoginPage Page,
        LoginViewModel Vm,
        ProbeNavigation Navigation,
        SessionService Session,
        Valdarex.Auth.Entities.User Probe,
        Func<Task> CleanUpAsync);

    /// <summary>
    /// Counts ShowShell calls for the login rig so a probe can read whether the shell was
    /// requested; the other navigation calls do nothing.
    /// </summary>
    private sealed class ProbeNavigation : INavigationService
    {
        public int ShellCalls { get; private set; }
        public void NavigateTo<TViewModel>() where TViewModel : class { }
        public void NavigateTo(Type viewModelType) { }
        public void ShowShell() => ShellCalls++;
        public void ShowLogin() { }
    }
}
