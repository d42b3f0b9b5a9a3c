/*
 * Reads two embedded manifest resources: a JSON launcher configuration, deserialized again on
 * every LoadConfig call, and a zip of images. The zip is unpacked into a per-version folder under
 * local application data the first time Root is read in a process. Only reading Root triggers
 * extraction; LoadConfig does not depend on it.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace TelviMex;

/// <summary>
/// Embedded client icons and launcher settings. The icons are extracted once per version
/// into the local application data folder.
/// </summary>
internal static class AssetBundle
{
    /// <summary>
    /// Lazy runs Extract at most once per process and caches the folder path; if extraction throws,
    /// the same exception is rethrown on every later read of Root.
    /// </summary>
    private static readonly Lazy<string> Assets = new(Extract);

    internal static string Root => Assets.Value;

    internal static LauncherConfig LoadConfig()
    {
        using var stream = typeof(AssetBundle).Assembly.GetManifestResourceStream("DordeLor2.LauncherConfig")
            ?? throw new InvalidDataException("إعدادات الباتشر المدمجة غير موجودة.");
        return JsonSerializer.Deserialize<LauncherConfig>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("إعدادات الباتشر غير صالحة.");
    }

    private static string Extract()
    {
        // An assembly without a version falls back to "1" as the folder name.
        var version = typeof(AssetBundle).Assembly.GetName().Version?.ToString() ?? "1";
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelviMex", "Assets", version);
        Directory.CreateDirectory(folder);
        using var source = typeof(AssetBundle).Assembly.GetManifestResourceStream("DordeLor2.Assets")
            ?? throw new InvalidDataException("صور الباتشر المدمجة غير موجودة.");
        using var archive = new ZipArchive(source, ZipArchiveMode.Read);
        // The trailing separator stops the prefix test from accepting a sibling folder, such as
        // ...\1.0b\x when the folder is ...\1.0.
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
            // An entry whose resolved path falls outside the folder, or whose name contains a
            // colon, aborts the whole extraction with an exception.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(':'))
                throw new InvalidDataException("مسار صورة غير صالح.");
            // Entries with an empty Name are directory entries and are skipped; each file entry is
            // written, overwriting any existing copy.
            if (entry.Name.Length == 0) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
        return folder;
    }
}
