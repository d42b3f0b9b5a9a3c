/*
 * Builds the real LauncherForm on the shared UI thread. Its config points at a local server that
 * serves a red hero image and a one-event feed, but no update manifest. One test shows the window,
 * waits for the status label and expects the update-failure text plus red pixels in the hero and
 * the event icon. The other writes a shell script in place of the game, clicks Play and checks
 * that the script ran in the client folder and that the config got the screen width.
 */
using System.Diagnostics;
using System.Text;

namespace TelviMex.Tests;

public class LauncherFormTests : IDisposable
{
    private readonly LocalServer _server = new();
    private LauncherForm _form = null!;
    private HeroPanel _hero = null!;

    public LauncherFormTests()
    {
        // Removing the client root gives the Play test a folder without any earlier defaults.
        if (Directory.Exists(ClientPaths.Root)) Directory.Delete(ClientPaths.Root, true);
        File.WriteAllBytes(Path.Combine(AssetBundle.Root, "Events", "exp_event.png"), Ui.Png(Color.Red));
        // The hero image is 1920x1080, so it covers the whole panel.
        _server.Files["hero.jpg"] = Ui.Png(Color.Red, 1920, 1080);
        _server.Files["events.json"] = Encoding.UTF8.GetBytes("{\"week_start\":1797109200,\"events\":[{\"id\":1,\"starts_at\":1797174000,\"type\":\"EXP_EVENT\"}]}");
    }

    public void Dispose() => _server.Dispose();

    private void WithWindow(Action test) => Ui.OnUiThread(() =>
    {
        // The manifest URL is never added to Files, so the update check gets a 404 and takes the
        // failure path.
        using (_form = new LauncherForm(new LauncherConfig
        {
            GameExe = "DordeLor2.exe", HeroImageUrl = _server.Url + "hero.jpg", EventsUrl = _server.Url + "events.json",
            LauncherUpdateManifestUrl = _server.Url + "launcher_manifest.json"
        }))
        {
            // The hero panel is the form's only direct child; every other control is reached
            // through it.
            _hero = _form.Controls.OfType<HeroPanel>().Single();
            test();
        }
    });

    [Fact]
    public void ShowingTheWindowLoadsTheHeroAndTheEventsAndReportsAFailedUpdate() => WithWindow(() =>
    {
        var status = _hero.Controls.OfType<Label>().Single();
        _form.Show();
        // In this setup only the update failure writes the status label, so any text marks that
        // the jobs have run.
        Ui.PumpUntil(() => status.Text.Length > 0);
        Assert.StartsWith("تعذر تحديث الباتشر", status.Text);
        // The check is R > 100 rather than IsRed, which leaves room for the overlay the panel
        // draws over its image.
        Assert.True(Ui.Pixel(_hero, 300, 300).R > 100);
        Assert.True(Ui.IsRed(Ui.Pixel(_hero.Controls.OfType<EventCalendarCard>().Single(), 144, 159)));
    });

    [Fact]
    public void PlayAppliesTheDefaultsAndStartsTheGameInItsFolder() => WithWindow(() =>
    {
        var started = Path.Combine(ClientPaths.Root, "started.txt");
        Directory.CreateDirectory(ClientPaths.Root);
        var game = Path.Combine(ClientPaths.Root, "DordeLor2.exe");
        // A shell script carrying the executable's name writes its working directory to
        // started.txt.
        File.WriteAllText(game, "#!/bin/sh\npwd > started.txt\n");
        Process.Start("chmod", $"+x \"{game}\"")!.WaitForExit();
        // A message box would stop the test, so any window but the launcher is closed.
        using var closer = new System.Windows.Forms.Timer { Interval = 500 };
        closer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(f => f != _form).ToList().ForEach(f => f.Close());
        closer.Start();
        _form.Show();
        // PerformClick raises Click; the async handler then proceeds while PumpUntil processes
        // messages.
        _hero.Controls.OfType<Button>().Single().PerformClick();
        Ui.PumpUntil(() => File.Exists(started) && new FileInfo(started).Length > 0);

        Assert.Equal(ClientPaths.Root, File.ReadAllText(started).Trim());
        var width = Screen.FromControl(_form).Bounds.Width;
        // The expected width is that of the screen the form is on, the same screen PlayAsync
        // measures.
        Assert.Contains($"WIDTH\t{width}\n", File.ReadAllText(Path.Combine(ClientPaths.Root, "metin2.cfg")));
    });
}
