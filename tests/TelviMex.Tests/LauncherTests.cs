/*
 * Checks start-up pieces one at a time: the config overlay from the asset bundle, the icons
 * extracted into a folder named after the assembly version, log rotation, the desktop shortcut's
 * failure path, and the hero panel's cover-fit drawing.
 */
using System.Text;

namespace TelviMex.Tests;

public class LauncherTests
{
    [Fact]
    public void SettingsOverlayTheDefaults()
    {
        var config = AssetBundle.LoadConfig();
        Assert.Equal("DordeLor2.exe", config.GameExe);
        // A value the settings leave out keeps its default, as EventsUrl matching a fresh
        // LauncherConfig's value shows.
        Assert.Equal(new LauncherConfig().EventsUrl, config.EventsUrl);
    }

    [Fact]
    public void TheEventIconsAreExtractedPerVersion()
    {
        var icons = Directory.GetFiles(Path.Combine(AssetBundle.Root, "Events"), "*.png");
        Assert.Equal(20, icons.Length);
        Assert.Contains(icons, icon => Path.GetFileName(icon) == "money_drop_event.png");
        // The asset root's last folder name is the assembly version string, so each version
        // extracts its own copy.
        Assert.Equal(typeof(AssetBundle).Assembly.GetName().Version!.ToString(), Path.GetFileName(AssetBundle.Root));
    }

    [Fact]
    public void TheLogRotatesPast2MiB()
    {
        var old = Path.Combine(Path.GetDirectoryName(LauncherLog.CurrentLogPath)!, "launcher.old.log");
        var first = Guid.NewGuid().ToString();
        LauncherLog.Info(first);
        // Padding the log by 2 MiB pushes it past the limit. The next write moves it to
        // launcher.old.log and starts a new file that holds only the warning.
        File.AppendAllText(LauncherLog.CurrentLogPath, new string('x', 2 * 1024 * 1024));
        LauncherLog.Warn("second");
        Assert.Contains(first, File.ReadAllText(old));
        Assert.DoesNotContain(first, File.ReadAllText(LauncherLog.CurrentLogPath));
        Assert.EndsWith("[WARN] second" + Environment.NewLine, File.ReadAllText(LauncherLog.CurrentLogPath));
    }

    [Fact]
    public void TheDesktopShortcutFailsOnlyWithAWarning()
    {
        var desktop = Path.Combine(Path.GetTempPath(), "TelviMex.Tests", Guid.NewGuid().ToString("N"));
        // On hosts where a shortcut cannot be made, the test also passes if a WARN line was
        // logged.
        DesktopShortcut.Ensure(typeof(AssetBundle).Assembly.Location, ClientPaths.Root, desktop);
        Assert.True(File.Exists(Path.Combine(desktop, "DordeLor2.lnk"))
            || File.ReadAllText(LauncherLog.CurrentLogPath).Contains("[WARN] Desktop shortcut could not be created"));
    }

    [Fact]
    public void TheHeroPanelCoversItselfWithTheImage() => Ui.OnUiThread(() =>
    {
        using var hero = new HeroPanel { Size = new Size(400, 300) };
        // With no image set, the panel draws something bluer than red.
        Assert.True(Ui.Pixel(hero, 200, 150).B > Ui.Pixel(hero, 200, 150).R);
        // An 800x100 image in a 400x300 panel is scaled by the height, 300 / 100 = 3, to 2400x300.
        // It fills the height and is cropped at the sides, so even the corner at 20,20 is red.
        using var wide = new Bitmap(new MemoryStream(Ui.Png(Color.Red, 800, 100)));
        hero.SetBackgroundImage(wide);
        // Cover fit: the wide image fills the height too, cropped at the sides, under the overlay.
        foreach (var corner in new[] { Ui.Pixel(hero, 200, 150), Ui.Pixel(hero, 20, 20) })
            Assert.True(corner.R > 60 && corner.B < 40, corner.ToString());
    });
}
