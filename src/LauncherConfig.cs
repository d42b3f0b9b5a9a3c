/*
 * Holds the launcher's settings as plain read-write properties with defaults: remote addresses for
 * the patch manifest, downloads, news, status, events, branding images and the launcher's own
 * update manifest, along with executable names, the parallel download count, a refresh interval
 * and the launcher's version string.
 */
namespace TelviMex;

public sealed class LauncherConfig {
    public string ManifestUrl { get; set; } = "https://patch.game.example/manifest.json";
    public string BaseDownloadUrl { get; set; } = "https://patch.game.example/client/";
    public string WebsiteUrl { get; set; } = "https://information.game.example/";
    public string DownloadPageUrl { get; set; } = "https://patch.game.example/#download";
    public string GameExe { get; set; } = "MidaDex.exe";
    public string EventsUrl { get; set; } = "https://api.game.example/events.json";
    public string ConfigExe { get; set; } = "config.exe";
    public bool EventsPreview { get; set; }
    /// <summary>
    /// Four is only the starting value; nothing in this class bounds it.
    /// </summary>
    public int ParallelDownloads { get; set; } = 4;
    public string DiscordUrl { get; set; } = "https://discord.gg/example-community";
    public string RegisterUrl { get; set; } = "https://game.example/register.php";
    public string SupportUrl { get; set; } = "https://discord.gg/example-support";
    public string NewsUrl { get; set; } = "https://patch.game.example/news.json";
    public string StatusUrl { get; set; } = "https://api.game.example/status.json";
    public string HeroImageUrl { get; set; } = "https://patch.game.example/branding/hero.jpg";
    public string LogoImageUrl { get; set; } = "https://patch.game.example/branding/logo.png";
    public int LiveDataRefreshSeconds { get; set; } = 60;
    public string LauncherVersion { get; set; } = "1.3.5";
    public string LauncherUpdateManifestUrl { get; set; } = "https://patch.game.example/launcher/launcher_manifest.json";
}
