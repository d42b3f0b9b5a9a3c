namespace TelviMex;

/// <summary>
/// The JSON at LauncherUpdateManifestUrl: the newest launcher's version, where to download it and
/// its SHA-256 in hex.
/// </summary>
public sealed class LauncherUpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
