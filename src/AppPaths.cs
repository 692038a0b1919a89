using System;
using System.IO;

namespace BriveLix;

/// <summary>
/// Where the launcher keeps its files. Every value is read from the environment when asked, so a
/// changed HOME takes effect at once.
/// </summary>
internal static class AppPaths
{
    public static string Home()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        return string.IsNullOrEmpty(home) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : home;
    }

    public static string DataDir
    {
        get
        {
            if (OperatingSystem.IsMacOS())
            {
                return Path.Combine(Home(), "Library", "Application Support", "TorreBex");
            }

            var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return Path.Combine(string.IsNullOrEmpty(xdg) ? Path.Combine(Home(), ".local", "share") : xdg, "TorreBex");
        }
    }

    public static string WinePrefix => Path.Combine(DataDir, "wineprefix");

    /// <summary>The running executable, so a moved binary no longer matches its registration.</summary>
    public static string InstalledBinary => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "TorreBex");

    public static string AppInstallDir => Path.GetDirectoryName(InstalledBinary) ?? AppContext.BaseDirectory;

    public static string InstalledMacApp => Path.Combine(Home(), "Applications", "TorreBex.app");

    /// <summary>The .app folder that holds the running binary, or null when it runs outside one.</summary>
    public static string? MacAppBundle()
    {
        for (var dir = new DirectoryInfo(AppInstallDir); dir is not null; dir = dir.Parent)
        {
            if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                return dir.FullName;
            }
        }

        return null;
    }

    public static void Ensure() => Directory.CreateDirectory(DataDir);
}
