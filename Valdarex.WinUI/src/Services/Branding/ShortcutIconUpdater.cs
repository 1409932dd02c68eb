/*
 * Keeps the icon of the application's own shortcuts equal to the icon in use. The desktop, the
 * Start menu and the taskbar pins are swept for .lnk files whose target lies in this install's
 * root (ShortcutMatcher decides both the root and the match); each one that points at another icon
 * is given the current one and saved, and the shell is told to redraw icons. A shortcut that cannot
 * be read or written is skipped: a stale pin is never worth a failed start.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Valdarex.Ui.Core.Services.Branding;
using Microsoft.Extensions.Logging;

namespace Valdarex.WinUI.Services.Branding;

public sealed class ShortcutIconUpdater
{
    private const int MaxPath = 260;
    private const int ShcneAssocChanged = 0x08000000;

    private readonly IAppIconProvider _icons;
    private readonly ILogger<ShortcutIconUpdater> _log;
    private readonly object _gate = new();

    public ShortcutIconUpdater(IAppIconProvider icons, ILogger<ShortcutIconUpdater> log)
    {
        _icons = icons;
        _log = log;
    }

    /// <summary>Points every shortcut of this install at the current icon.</summary>
    public void Update()
    {
        var icon = _icons.CurrentIconPath;
        var root = ShortcutMatcher.InstallRoot(
            AppContext.BaseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // A build run from its output folder, or no icon file: there is nothing to point at.
        if (root is null || string.IsNullOrEmpty(icon) || !File.Exists(icon))
        {
            return;
        }

        // The start-up run and an icon change can overlap; one sweep at a time.
        lock (_gate)
        {
            var changed = 0;
            foreach (var shortcut in Shortcuts())
            {
                try
                {
                    if (Repoint(shortcut, root, icon))
                    {
                        changed++;
                    }
                }
                catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
                {
                    _log.LogWarning(ex, "The shortcut {Shortcut} could not be updated", shortcut);
                }
            }

            if (changed > 0)
            {
                SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }

    private static IEnumerable<string> Shortcuts()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string[] folders =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Path.Combine(appData, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"),
        ];

        foreach (var folder in folders)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                continue;
            }

            foreach (var file in Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories))
            {
                yield return file;
            }
        }
    }

    /// <summary>Gives <paramref name="shortcut"/> the icon when it belongs to this install and shows another.</summary>
    private static bool Repoint(string shortcut, string root, string icon)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            var file = (IPersistFile)link;
            file.Load(shortcut, 0);

            var target = new StringBuilder(MaxPath);
            link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
            if (!ShortcutMatcher.TargetBelongsTo(target.ToString(), root))
            {
                return false;
            }

            var current = new StringBuilder(MaxPath);
            link.GetIconLocation(current, current.Capacity, out var index);
            if (index == 0 && string.Equals(current.ToString(), icon, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            link.SetIconLocation(icon, 0);
            file.Save(shortcut, true);
            return true;
        }
        finally
        {
            Marshal.FinalReleaseComObject(link);
        }
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
