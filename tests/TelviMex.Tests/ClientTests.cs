/*
 * Exercises ClientPaths and ClientDefaults against the real client root. The constructor wipes and
 * recreates that root before each test, so every test starts from an empty folder. Together the
 * tests pin down how the root is found and that relative paths cannot leave it. They also check
 * how Apply writes the config, options, sky file, marker and backup once per install, refuses
 * small screens, rolls back after a failed write and refuses while a game process runs from the
 * folder.
 */
using System.Diagnostics;

namespace TelviMex.Tests;

public class ClientTests
{
    private static readonly string Root = ClientPaths.Root;
    private static string Cfg => Path.Combine(Root, "metin2.cfg");
    /// <summary>
    /// A successful Apply writes this file; the rollback test checks that it is absent after a
    /// failure.
    /// </summary>
    private static string Marker => Path.Combine(Root, "UserData", "launcher-defaults334.json");

    public ClientTests()
    {
        // xUnit creates a new instance for each test, so this recursive delete runs before every
        // test.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Root);
    }

    [Fact]
    public void RootForFindsTheGameFolder()
    {
        // A fresh GUID folder keeps the lookups from finding leftovers of earlier runs.
        var games = Path.Combine(Path.GetTempPath(), "TelviMex.Tests", Guid.NewGuid().ToString("N"));
        var client = Path.Combine(games, "DordeLor2 - Client");
        Directory.CreateDirectory(client);
        // A parent holding a "DordeLor2 - Client" subfolder resolves to that subfolder, with or
        // without a trailing separator, and the subfolder resolves to itself.
        Assert.Equal(client, ClientPaths.RootFor(games + Path.DirectorySeparatorChar));
        Assert.Equal(client, ClientPaths.RootFor(client));
        // Once the parent itself has a pack folder and the game executable, the parent wins over
        // the subfolder.
        Directory.CreateDirectory(Path.Combine(games, "pack"));
        File.WriteAllText(Path.Combine(games, "DordeLor2.exe"), "");
        Assert.Equal(games, ClientPaths.RootFor(games));
        // With no argument, the root is the client subfolder next to the test binaries.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "DordeLor2 - Client"), Root);
    }

    [Fact]
    public void ResolveKeepsPathsInsideTheGameFolder()
    {
        // Forward slashes are accepted and end up under the root in the platform's own form.
        Assert.Equal(Path.Combine(Root, "pack", "a.eix"), ClientPaths.Resolve("pack/a.eix"));
        // Empty, current-directory, parent-escaping, rooted and drive-relative paths all throw.
        // "pack/../../x" is rejected even though it starts inside the root.
        foreach (var bad in new[] { "", "../x", "pack/../../x", ".", "/etc/passwd", "c:x" })
            Assert.Throws<InvalidDataException>(() => ClientPaths.Resolve(bad));
    }

    [Fact]
    public void ApplyWritesTheDefaultsOnceForTheScreen()
    {
        // The input uses CRLF endings and the near-miss key WIDTHX. Lines other than the exact
        // keys must survive untouched, while the written keys use a tab and LF.
        File.WriteAllText(Cfg, "BPP 16\r\nWIDTH 1024\r\nWIDTHX 5\r\n");
        Assert.True(ClientDefaults.Apply(new Rectangle(0, 0, 1920, 1080)));
        var cfg = File.ReadAllText(Cfg);
        Assert.Contains("BPP 16\r\n", cfg);
        Assert.Contains("WIDTH\t1920\n", cfg);
        Assert.Contains("WIDTHX 5", cfg);
        // HEIGHT and WINDOWED are missing from the input, so Apply must add them.
        Assert.Contains("HEIGHT\t1080\n", cfg);
        Assert.Contains("WINDOWED\t1\n", cfg);
        Assert.Contains("fov\t90.000", File.ReadAllText(Path.Combine(Root, "DordeLor2.options")));
        Assert.Equal("{\"sky\":8}", File.ReadAllText(Path.Combine(Root, "UserData", "dordelor_sky.json")));
        Assert.True(File.Exists(Marker));
        // Exactly one backup folder exists, and it holds the config bytes as they were before the
        // write.
        var backup = Directory.GetDirectories(Path.Combine(Root, "backups")).Single();
        Assert.Equal("BPP 16\r\nWIDTH 1024\r\nWIDTHX 5\r\n", File.ReadAllText(Path.Combine(backup, "metin2.cfg")));

        // Once applied, another screen size writes nothing and is not confirmed.
        Assert.False(ClientDefaults.Apply(new Rectangle(0, 0, 1280, 720)));
        // The config is byte-for-byte what the first Apply produced.
        Assert.Equal(cfg, File.ReadAllText(Cfg));
    }

    [Fact]
    public void ApplyWritesNothingBelow800x600()
    {
        // A width of 799 is one pixel short of 800, so nothing at all may be created, not even the
        // backups folder.
        Assert.False(ClientDefaults.Apply(new Rectangle(0, 0, 799, 600)));
        Assert.Empty(Directory.GetFileSystemEntries(Root));
    }

    [Fact]
    public void ApplyRollsBackWhenAWriteFails()
    {
        File.WriteAllText(Cfg, "WIDTH 1024\n");
        // A directory at the options file's path makes that write throw. The config must then be
        // back to its old text, and neither the sky file nor the marker may remain.
        Directory.CreateDirectory(Path.Combine(Root, "DordeLor2.options"));
        Assert.ThrowsAny<Exception>(() => ClientDefaults.Apply(new Rectangle(0, 0, 1920, 1080)));
        Assert.Equal("WIDTH 1024\n", File.ReadAllText(Cfg));
        Assert.False(File.Exists(Path.Combine(Root, "UserData", "dordelor_sky.json")));
        Assert.False(File.Exists(Marker));
    }

    [Fact]
    public void ApplyRefusesWhileTheGameRuns()
    {
        var game = Path.Combine(Root, "DordeLor2");
        // A copy of /bin/sleep under the game's name gives a process running from the client
        // folder. This test needs a Unix host with chmod.
        File.Copy("/bin/sleep", game);
        Process.Start("chmod", $"+x \"{game}\"")!.WaitForExit();
        // The process sleeps 10 seconds and is killed in the finally block, even if an assertion
        // fails.
        using var process = Process.Start(game, "10")!;
        try
        {
            Assert.Throws<IOException>(() => ClientDefaults.Apply(new Rectangle(0, 0, 1920, 1080)));
            Assert.False(File.Exists(Cfg));
        }
        finally { process.Kill(); }
    }
}
