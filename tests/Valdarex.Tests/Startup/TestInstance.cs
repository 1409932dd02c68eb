using System.Runtime.CompilerServices;
using Valdarex.HeadlessShell;

namespace Valdarex.Tests.Startup;

/// <summary>
/// A process selects one instance once (InstanceLocation), so the whole test run selects it here,
/// before any test reads a path: the folder the account screens' world also uses.
/// </summary>
internal static class TestInstance
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"valdarex-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void Select() => HeadlessHost.SelectInstance(Root);
}
