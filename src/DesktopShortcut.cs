/*
 * Creates a DordeLor2.lnk shortcut on the desktop that starts the launcher, with the game folder
 * as working directory and the launcher's own icon. It builds the link through the Windows Shell
 * link COM object, reached through a hand-declared interface, and saves it through IPersistFile.
 * Failures are logged as warnings rather than thrown, and the COM object is released whatever
 * happens.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TelviMex;

/// Per-user Windows shortcut so players can reopen the launcher without relaunching it from Downloads.
internal static class DesktopShortcut
{
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private sealed class ShellLink { }

    /// <summary>
    /// COM calls this interface through its vtable, so the members must stay in exactly this order.
    /// Inserting, removing or reordering any of them, even ones never called here, would route
    /// calls to the wrong native method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count,
            IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int count);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int count);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int count);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder icon, int count, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string icon, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }

    /// <summary>
    /// desktopDirectory overrides the target folder; when it is null, the per-user Desktop special
    /// folder is used.
    /// </summary>
    internal static void Ensure(string launcherPath, string gameDirectory, string? desktopDirectory = null)
    {
        object? shell = null;
        try
        {
            launcherPath = Path.GetFullPath(launcherPath);
            gameDirectory = Path.GetFullPath(gameDirectory);
            // Both paths are made absolute first, so the shortcut stores full paths. A missing
            // launcher file means nothing is created and no warning is logged.
            if (!File.Exists(launcherPath)) return;
            var desktop = desktopDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desktop)) return;
            Directory.CreateDirectory(desktop);
            shell = new ShellLink();
            var link = (IShellLinkW)shell;
            link.SetPath(launcherPath);
            link.SetWorkingDirectory(gameDirectory);
            link.SetIconLocation(launcherPath, 0);
            link.SetArguments("");
            link.SetDescription("تشغيل DordeLor2 وتحديث ملفات اللعبة");
            link.SetShowCmd(1);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(
                Path.Combine(desktop, "DordeLor2.lnk"), fRemember: true);
            LauncherLog.Info("Desktop shortcut created: DordeLor2.lnk");
        }
        catch (Exception exception)
        {
            LauncherLog.Warn("Desktop shortcut could not be created: " + exception.Message);
        }
        finally
        {
            // Releases the COM object even when a setter or Save throws, so the native link object
            // is not held until finalization.
            if (shell != null && Marshal.IsComObject(shell))
                Marshal.FinalReleaseComObject(shell);
        }
    }
}
