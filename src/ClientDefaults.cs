/*
 * Prepares the game client's startup settings, then fits its window to a given screen rectangle.
 * Apply writes windowed mode, the resolution and zero values for the night, snow and rain keys
 * into metin2.cfg, a field-of-view value into the options file and a sky state file. It backs up
 * the originals first and records a marker so these writes happen only once; later calls only
 * check whether metin2.cfg still matches the bounds. FitWindowAsync takes a started process, waits
 * for its main window and turns it into a borderless window covering the same bounds.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace TelviMex;

internal static class ClientDefaults
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr after, int x, int y, int width, int height, uint flags);

    private static string Config => Path.Combine(ClientPaths.Root, "metin2.cfg");

    private static string Marker => Path.Combine(
        ClientPaths.Root, "UserData", "launcher-defaults334.json");

    /// Applies bounded launcher-owned startup settings once.
    internal static bool Apply(Rectangle bounds)
    {
        // Bounds smaller than 800x600 are rejected before any file is read or written.
        if (bounds.Width < 800 || bounds.Height < 600) return false;
        if (!File.Exists(Marker))
        {
            // A DordeLor2 process running from this game folder blocks the writes. If a process's
            // main module cannot be read, the catch turns that into the same IOException, so an
            // unreadable process with this name also blocks them.
            foreach (var process in Process.GetProcessesByName("DordeLor2"))
                using (process)
                {
                    try
                    {
                        if (string.Equals(Path.GetDirectoryName(process.MainModule?.FileName), ClientPaths.Root, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("أغلق اللعبة قبل تطبيق إعدادات البداية.");
                    }
                    catch
                    {
                        throw new IOException("أغلق اللعبة قبل تطبيق إعدادات البداية.");
                    }
                }
            var backup = Path.Combine(ClientPaths.Root, "backups", "defaults334-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(backup);
            var options = Path.Combine(ClientPaths.Root, "DordeLor2.options");
            var skyboxState = Path.Combine(ClientPaths.Root, "UserData", "dordelor_sky.json");
            var files = new[] { Config, options, skyboxState };
            // Which files existed is recorded before copying, so the rollback below can tell files
            // to restore from backup apart from files this run created and must delete.
            var existed = Array.ConvertAll(files, File.Exists);
            for (var i = 0; i < files.Length; i++)
                if (existed[i]) File.Copy(files[i], Path.Combine(backup, Path.GetFileName(files[i])));
            try
            {
                // A missing metin2.cfg starts from two default lines, and the keys below are then
                // appended to them.
                var text = File.Exists(Config) ? File.ReadAllText(Config, Encoding.Latin1) : "BPP 32\nFREQUENCY 60\n";
                foreach (var (key, value) in new[]
                {
                    ("WIDTH", bounds.Width), ("HEIGHT", bounds.Height),
                    ("WINDOWED", 1), ("NIGHT_MODE_ON", 0), ("SNOW_MODE_ON", 0),
                    ("SNOW_TEXTURE_MODE", 0), ("RAIN_MODE_ON", 0)
                }) text = Set(text, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Atomic(Config, text, Encoding.Latin1);
                Atomic(options, Set(File.Exists(options) ? File.ReadAllText(options) : "", "fov", "90.000"), new UTF8Encoding(false));
                Atomic(skyboxState, "{\"sky\":8}", new UTF8Encoding(false));
                // The marker is written last. If any earlier write fails, the rollback runs, no
                // marker exists, and the next call tries again.
                Atomic(Marker, "{\"release\":334,\"windowed\":true,\"fov\":90,\"sky\":8}", new UTF8Encoding(false));
            }
            catch
            {
                for (var i = 0; i < files.Length; i++)
                    if (existed[i]) File.Copy(Path.Combine(backup, Path.GetFileName(files[i])), files[i], true);
                    else if (File.Exists(files[i])) File.Delete(files[i]);
                throw;
            }
        }
        var cfg = File.Exists(Config) ? File.ReadAllText(Config, Encoding.Latin1) : "";
        // Runs on every call, including once the marker exists. With 1920x1080 bounds, the result
        // is true only if metin2.cfg has WINDOWED 1, WIDTH 1920 and HEIGHT 1080; a missing key
        // yields -1 and so false.
        return Value(cfg, "WINDOWED") == 1 && Value(cfg, "WIDTH") == bounds.Width && Value(cfg, "HEIGHT") == bounds.Height;
    }

    private static string Set(string text, string key, string value)
    {
        // Matches, in multiline mode, every whole line that starts with the key followed by spaces
        // or tabs. For a CRLF line WIDTH 1024, the optional carriage return is consumed, so the
        // line becomes WIDTH, a tab and the new value, with only the LF left. With no match, the
        // value is appended: empty text and key fov give a newline, fov, a tab, 90.000 and a
        // newline.
        var pattern = "(?m)^" + Regex.Escape(key) + @"[ \t]+[^\r\n]*\r?$";
        var replacement = key + "\t" + value;
        return Regex.IsMatch(text, pattern) ? Regex.Replace(text, pattern, replacement) : text.TrimEnd() + "\n" + replacement + "\n";
    }

    private static int Value(string text, string key)
    {
        // Takes the first line beginning with the key and reads its leading digits; an absent key,
        // or a number too large for int, gives -1.
        var match = Regex.Match(text, "(?m)^" + Regex.Escape(key) + @"\s+([0-9]+)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : -1;
    }

    private static void Atomic(string path, string text, Encoding encoding)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text goes to a sibling file first and is then moved over the target, so a failed
        // write does not leave the target itself half-written.
        var pending = path + ".pending334";
        File.WriteAllText(pending, text, encoding);
        File.Move(pending, path, overwrite: true);
    }

    internal static async Task FitWindowAsync(Process process, Rectangle bounds)
    {
        // The method owns the process object and disposes it when it returns.
        using (process)
        {
        // WaitForInputIdle waits up to 3 seconds. It throws InvalidOperationException when the
        // process has no graphical interface or has exited, and in that case no window is
        // adjusted.
        try { await Task.Run(() => process.WaitForInputIdle(3000)); } catch (InvalidOperationException) { return; }
        // Polls up to 160 times, 100 ms apart (about 16 seconds), for a main window handle, and
        // stops early if the game exits.
        for (var i = 0; i < 160 && !process.HasExited; i++)
        {
            // Refresh is needed because Process caches MainWindowHandle after first reading it.
            process.Refresh();
            var handle = process.MainWindowHandle;
            if (handle != IntPtr.Zero)
            {
                var style = GetWindowLongPtr(handle, -16).ToInt64();
                SetWindowLongPtr(handle, -16, new IntPtr((style & ~0x00CF0000L) | 0x80000000L)); // WS_POPUP
                var exStyle = GetWindowLongPtr(handle, -20).ToInt64();
                SetWindowLongPtr(handle, -20, new IntPtr(exStyle & ~0x00000300L)); // WS_EX_CLIENTEDGE | WS_EX_WINDOWEDGE
                const uint framechanged = 0x0020, noZOrderNoActivate = 0x0014;
                // Sets the position and size to the bounds. The frame-changed flag makes the new
                // styles take effect, and the window keeps its z-order and is not activated.
                SetWindowPos(handle, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, framechanged | noZOrderNoActivate);
                return;
            }
            await Task.Delay(100);
        }
        }
    }
}
