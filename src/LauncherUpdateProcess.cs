using System.Diagnostics;

namespace TelviMex;

/// <summary>
/// Session folders for one launcher download, and the swap that puts the downloaded launcher in
/// place of the running one and starts it again.
/// </summary>
internal static class LauncherUpdateProcess
{
    /// <summary>
    /// A new empty folder under the temp folder, owned by one download.
    /// </summary>
    internal static string CreateSession()
    {
        var session = Path.Combine(Path.GetTempPath(), "TelviMex", "update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        return session;
    }

    /// <summary>
    /// Never throws: it runs inside a catch, before the original error is rethrown.
    /// </summary>
    internal static void CleanSession(string session)
    {
        try
        {
            if (Directory.Exists(session)) Directory.Delete(session, recursive: true);
        }
        catch (Exception exception)
        {
            LauncherLog.Warn("Update session could not be removed: " + exception.Message);
        }
    }

    internal static void Start(string newLauncherPath)
    {
        var launcher = Application.ExecutablePath;
        var aside = launcher + ".old";
        // A running .exe can be renamed but not overwritten, so it is moved aside; the leftover of
        // an earlier update goes first.
        if (File.Exists(aside)) File.Delete(aside);
        File.Move(launcher, aside);
        try
        {
            File.Move(newLauncherPath, launcher);
        }
        catch
        {
            File.Move(aside, launcher);
            throw;
        }
        LauncherLog.Info("Launcher updated, restarting: " + launcher);
        Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = Path.GetDirectoryName(launcher)!, UseShellExecute = false });
        CleanSession(Path.GetDirectoryName(newLauncherPath)!);
        Application.Exit();
    }
}
