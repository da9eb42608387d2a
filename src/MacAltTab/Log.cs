/*
 * Appends timestamped lines to a single file chosen by Init. Init tries the candidates in order,
 * keeps the first one it can open for append, and deletes it if it exceeds 1 MiB. Write does
 * nothing before Init, or when no candidate could be opened. Write serialises appends with a lock.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MacAltTab;

/// <summary>
/// Minimal file logger. Tries the executable folder first, then LocalAppData\MacAltTab.
/// All failures are swallowed — logging must never crash the switcher.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>
    /// Returns placeholder text when no log file was chosen, for messages that show the log path.
    /// </summary>
    public static string FilePath => _path ?? "(未初始化)";

    public static void Init()
    {
        foreach (var candidate in Candidates())
        {
            try
            {
                var dir = Path.GetDirectoryName(candidate);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Opening for append creates the file if needed and proves write access. The
                // stream is closed right away.
                using var probe = File.Open(candidate, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                _path = candidate;
                break;
            }
            catch { /* next candidate */ }
        }
        // Start over once the log exceeds 1 MB.
        try
        {
            if (_path is not null)
            {
                var fi = new FileInfo(_path);
                // Deleted only after the path is chosen, so the next Write recreates it through
                // AppendAllText.
                if (fi.Exists && fi.Length > 1_048_576) fi.Delete();
            }
        }
        catch { }
    }

    private static IEnumerable<string> Candidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "MacAltTab.log");
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
            yield return Path.Combine(local, "MacAltTab", "MacAltTab.log");
    }

    public static void Write(string message)
    {
        // Read once into a local so the null check and the append use the same value.
        var path = _path;
        if (path is null) return;
        try
        {
            // The lock keeps lines written by different threads of this process from interleaving.
            lock (Gate)
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { /* best effort */ }
    }
}
