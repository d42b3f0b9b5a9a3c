using System.Windows.Forms;

internal static class LegacyApplicationConfiguration
{
    public static void Initialize()
    {
        // High DPI mode comes from App.config (DpiAwareness SystemAware).
        // These calls must run before any form or window is created; the text rendering default
        // throws once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
