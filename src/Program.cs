namespace TelviMex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        LegacyApplicationConfiguration.Initialize();
        try
        {
            var config = AssetBundle.LoadConfig();
            DesktopShortcut.Ensure(Application.ExecutablePath, ClientPaths.Root);
            LauncherLog.Info("Launcher " + config.LauncherVersion + " started from " + AppContext.BaseDirectory);
            Application.Run(new LauncherForm(config));
        }
        catch (Exception exception)
        {
            // The errors carry messages meant for the player, so they are shown instead of a crash.
            LauncherLog.Error("Launcher start failed", exception);
            MessageBox.Show(exception.Message, "DordeLor2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
