using System.Windows.Forms;

internal static class LegacyApplicationConfiguration
{
    public static void Initialize()
    {
        // These calls must run before any form or window is created; the text rendering default
        // throws once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
