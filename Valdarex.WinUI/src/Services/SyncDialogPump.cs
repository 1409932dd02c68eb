/*
 * Runs an asynchronous UI operation (a ContentDialog's ShowAsync) to its end from a method that
 * cannot await, without freezing the window: the calling UI thread pumps its own messages until
 * the operation has finished, so the dialog stays live and its continuations run on this thread.
 */
using System.Runtime.InteropServices;

namespace Valdarex.WinUI.Services;

public static class SyncDialogPump
{
    /// <summary>
    /// Starts <paramref name="operation"/> and dispatches this thread's messages until it
    /// completes, then returns its result (or throws its exception). A quit message that arrives
    /// meanwhile is posted again for the outer loop and ends the wait.
    /// </summary>
    public static T Run<T>(Func<Task<T>> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        var task = operation();
        while (!task.IsCompleted)
        {
            var received = GetMessage(out var message, IntPtr.Zero, 0, 0);
            if (received == 0)
            {
                PostQuitMessage((int)message.WParam);
                throw new OperationCanceledException("The application is closing.");
            }
            if (received < 0)
            {
                throw new InvalidOperationException("The message loop failed while a dialog was open.");
            }

            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }

        return task.GetAwaiter().GetResult();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public UIntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int PointX;
        public int PointY;
        public uint Private;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMessage(out Msg message, IntPtr hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr DispatchMessage(ref Msg message);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int exitCode);
}
