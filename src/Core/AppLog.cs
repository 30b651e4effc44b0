using System;
using System.IO;
using System.Text;

namespace AiBoosterWinUI.Core;

/// <summary>
/// Minimal file logger. Windows GUI apps have no console, so this leaves a
/// trail under %LOCALAPPDATA%\AiBooster\app.log. Size-capped so it can't grow
/// without bound.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// The cap is 2 MiB. Once the file is larger, it is cut back to a single marker line before the
    /// next write, not rotated.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    /// <summary>
    /// A null path means logging is off for the whole process. The path is resolved once, when the
    /// class is first used.
    /// </summary>
    private static readonly string? LogPath = ResolvePath();

    private static string? ResolvePath()
    {
        try
        {
            // LocalApplicationData can be blank/unmappable in some profile or
            // policy states; fall back to logging disabled (checked in Write).
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiBooster");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "app.log");
        }
        catch { return null; }
    }

    public static void Write(string message)
    {
        // When no path could be resolved, every write is a no-op.
        if (LogPath is null) return;
        try
        {
            // The size check, truncation and append run under one lock, so concurrent writers
            // cannot interleave truncating and appending.
            lock (Gate)
            {
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
                    File.WriteAllText(LogPath, $"[{Stamp()}] --- log truncated ---{Environment.NewLine}");
                File.AppendAllText(LogPath, $"[{Stamp()}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { /* logging must never crash the app */ }
    }

    public static void WriteException(string context, Exception? ex)
    {
        if (ex is null) { Write(context + ": <no exception object>"); return; }
        var sb = new StringBuilder();
        sb.Append(context).Append(": ").Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
        // Only the message of each inner exception is appended. The stack trace is written for the
        // outermost one only.
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            sb.Append(Environment.NewLine).Append("  ---> ").Append(inner.GetType().FullName).Append(": ").Append(inner.Message);
        if (!string.IsNullOrEmpty(ex.StackTrace))
            sb.Append(Environment.NewLine).Append(ex.StackTrace);
        Write(sb.ToString());
    }

    // Local time, explicit — ambiguous unmarked timestamps in bug reports make
    // cross-referencing log lines against user reports needlessly painful.
    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
}
