namespace TelviMex;

/// Resolves either the public launcher or an unpacked client folder to the game folder.
/// Runtime updates must target DordeLor2 - Client, not the folder that contains its public .exe.
internal static class ClientPaths
{
    /// <summary>
    /// Recomputed on every access from the current file system state.
    /// </summary>
    internal static string Root => RootFor(AppContext.BaseDirectory);

    internal static string RootFor(string launcherDirectory)
    {
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory));
        // A folder holding both DordeLor2.exe and pack is already the game folder.
        if (File.Exists(Path.Combine(directory, "DordeLor2.exe")) && Directory.Exists(Path.Combine(directory, "pack")))
            return directory;
        // Otherwise the game lives in a "DordeLor2 - Client" subfolder: C:\Games becomes
        // C:\Games\DordeLor2 - Client.
        if (!Path.GetFileName(directory).Equals("DordeLor2 - Client", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(directory, "DordeLor2 - Client");
        return directory;
    }

    /// Bounded path used by downloaded update components.
    internal static string Resolve(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) || relativePath.Contains(':'))
            throw new InvalidDataException("مسار غير صالح في ملفات التحديث.");
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root,
            relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // This also rejects "." and "a/..", because they resolve to the root without its trailing
        // separator.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("مسار خارج مجلد اللعبة.");
        return full;
    }
}
