/*
 * Appends timestamped, levelled lines to logs/launcher.log beside the application, rotating the
 * file once it passes 2 MiB. Errors can append the exception's full text.
 */
namespace TelviMex;

public static class LauncherLog {
    private static readonly string LogDir = Path.Combine(AppContext.BaseDirectory, "logs");
    private static readonly string LogFile = Path.Combine(LogDir, "launcher.log");
    private static readonly object Sync = new();
    private const long MaxLogBytes = 2L * 1024 * 1024;

    public static string CurrentLogPath => LogFile;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message} | {ex}");

    private static void Write(string level, string message) {
        // Any failure while logging is swallowed, so a log call never throws to its caller.
        try {
            lock (Sync) {
                Directory.CreateDirectory(LogDir);
                // A file over the limit becomes launcher.old.log, replacing any earlier one, so at
                // most one older file is kept.
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > MaxLogBytes) {
                    var old = Path.Combine(LogDir, "launcher.old.log");
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(LogFile, old);
                }
                var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{level}] {message}";
                File.AppendAllText(LogFile, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        } catch { }
    }
}
