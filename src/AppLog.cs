using System;
using System.IO;

namespace BriveLix;

/// <summary>
/// Appends time-stamped lines to launcher.log in the data folder. A failure to write is swallowed,
/// so logging never stops the launcher.
/// </summary>
internal static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                AppPaths.Ensure();
                File.AppendAllText(Path.Combine(AppPaths.DataDir, "launcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
