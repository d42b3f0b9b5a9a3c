/*
 * Tests LauncherSelfUpdater against a local server that serves 300 KiB of the letter x as
 * TelviMex.exe. Sessions is the temp folder downloads go into, and counting its subfolders shows
 * whether a failed download left one behind. The tests cover manifest parsing with loosely named
 * keys, the checked download and its progress reports, checksum rejection, and IsNewer's handling
 * of dotted versions.
 */
using System.Security.Cryptography;
using System.Text;

namespace TelviMex.Tests;

public class SelfUpdateTests : IDisposable
{
    private static readonly string Sessions = Path.Combine(Path.GetTempPath(), "TelviMex");
    private readonly LocalServer _server = new();
    private readonly LauncherSelfUpdater _updater = new();
    private readonly byte[] _launcher = Encoding.ASCII.GetBytes(new string('x', 300 * 1024));

    public SelfUpdateTests() => _server.Files["TelviMex.exe"] = _launcher;

    public void Dispose() => _server.Dispose();

    private LauncherUpdateManifest Manifest(string sha256) => new() { Version = "1.4.0", Url = _server.Url + "TelviMex.exe", Sha256 = sha256 };

    private static int SessionCount() => Directory.Exists(Sessions) ? Directory.GetDirectories(Sessions).Length : 0;

    [Fact]
    public async Task ReadsTheManifestAndDownloadsTheCheckedLauncher()
    {
        // The SHA-256 of the served bytes as uppercase hex without dashes.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(_launcher)).Replace("-", "");
        // The manifest spells the key "URL" in capitals and the version as "v1.4", and both are
        // still read.
        _server.Files["launcher_manifest.json"] = Encoding.UTF8.GetBytes($"{{\"version\":\"v1.4\",\"URL\":\"{_server.Url}TelviMex.exe\",\"sha256\":\"{sha}\"}}");
        var manifest = await _updater.GetManifestAsync(_server.Url + "launcher_manifest.json", CancellationToken.None);
        Assert.True(LauncherSelfUpdater.IsNewer("1.3.5", manifest!.Version));

        var reports = new List<double>();
        // SyncProgress reports synchronously, so the list is complete when the await returns;
        // Progress<T> would post its reports later.
        var file = await _updater.DownloadUpdateAsync(manifest, new SyncProgress(reports.Add), CancellationToken.None);
        Assert.Equal(_launcher, File.ReadAllBytes(file));
        Assert.Equal(100, reports.Last());
        Assert.StartsWith(Sessions, file);
        // Cleaning the session folder removes the downloaded file.
        LauncherUpdateProcess.CleanSession(Path.GetDirectoryName(file)!);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ABadOrMissingChecksumLeavesNoSession()
    {
        var before = SessionCount();
        // "00" is well-formed but does not match, which gives IOException; a blank value gives
        // InvalidDataException. A null progress is accepted, and neither failure leaves a session
        // folder.
        await Assert.ThrowsAsync<IOException>(() => _updater.DownloadUpdateAsync(Manifest("00"), null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => _updater.DownloadUpdateAsync(Manifest(" "), null, CancellationToken.None));
        Assert.Equal(before, SessionCount());
        // A blank manifest URL yields null instead of an exception.
        Assert.Null(await _updater.GetManifestAsync(" ", CancellationToken.None));
    }

    [Theory]
    [InlineData("1.3.5", "1.3.6", true)]
    [InlineData("1.3.5", "V1.4", true)]
    [InlineData("1.3.5", "1.3", false)]
    [InlineData("1.3.5", "next", false)]
    [InlineData("dev", "0.0.1", true)]
    public void IsNewerComparesDottedVersions(string current, string remote, bool newer) =>
        Assert.Equal(newer, LauncherSelfUpdater.IsNewer(current, remote));

    /// <summary>
    /// Calls the given action directly on the reporting thread, with no synchronization context
    /// involved.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
