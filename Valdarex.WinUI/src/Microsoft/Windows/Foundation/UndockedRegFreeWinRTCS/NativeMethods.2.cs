using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

/// <summary>
/// P/Invoke for the Windows App Runtime entry point that makes sure the runtime
/// is loaded in this unpackaged process.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Ensures the Windows App Runtime is loaded for this process.
    /// </summary>
    /// <returns>The <c>HRESULT</c> of the call.</returns>
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
