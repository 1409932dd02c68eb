/*
 * Declares a native call into the Windows App Runtime library.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the lookup use this exact entry-point name, without an A or W
        /// suffix.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern Int32 WindowsAppRuntime_EnsureIsLoaded();
    }
}
