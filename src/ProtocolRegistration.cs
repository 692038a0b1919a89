using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BriveLix;

internal static class ProtocolRegistration
{
    public static bool IsRegistered()
    {
        if (OperatingSystem.IsMacOS())
        {
            // The marker file holds the registered bundle path; registration counts only while
            // that directory still exists.
            var pathFile = Path.Combine(AppPaths.DataDir, "protocol-app.txt");
            if (!File.Exists(pathFile)) return false;
            var path = File.ReadAllText(pathFile).Trim();
            return path.Length > 0 && Directory.Exists(path);
        }

        var desktop = DesktopFilePath();
        if (!File.Exists(desktop)) return false;
        var text = File.ReadAllText(desktop);
        // All three strings must appear, so an entry that points at another binary or lacks one
        // scheme counts as unregistered.
        return text.Contains(AppPaths.InstalledBinary, StringComparison.Ordinal)
               && text.Contains("x-scheme-handler/dalratra", StringComparison.Ordinal)
               && text.Contains("x-scheme-handler/bbclient", StringComparison.Ordinal);
    }

    public static void Register()
    {
        AppPaths.Ensure();
        if (OperatingSystem.IsMacOS())
        {
            RegisterMac();
            return;
        }

        RegisterLinux();
    }

    public static void Unregister()
    {
        if (OperatingSystem.IsMacOS())
        {
            try { File.Delete(Path.Combine(AppPaths.DataDir, "protocol-app.txt")); } catch { }
            return;
        }

        // Delete errors are ignored so the mimeapps.list cleanup still runs.
        try { File.Delete(DesktopFilePath()); } catch { }
        RemoveMimeHandlers();
    }

    private static void RegisterLinux()
    {
        var applications = Path.Combine(AppPaths.Home(), ".local", "share", "applications");
        Directory.CreateDirectory(applications);

        var icon = Path.Combine(AppPaths.AppInstallDir, "logo.png");
        // Falls back to the icon beside the running binary; if neither file exists, the Icon line
        // is left out.
        if (!File.Exists(icon))
            icon = Path.Combine(AppContext.BaseDirectory, "logo.png");

        var desktop = new StringBuilder();
        desktop.AppendLine("[Desktop Entry]");
        desktop.AppendLine("Version=1.0");
        desktop.AppendLine("Type=Application");
        desktop.AppendLine("Name=TorreBex");
        desktop.AppendLine("Comment=Play Dalratra");
        // The binary path is quoted so spaces survive, and %u lets the desktop environment pass
        // the clicked URL as the argument.
        desktop.AppendLine($"Exec=\"{AppPaths.InstalledBinary}\" %u");
        desktop.AppendLine("Terminal=false");
        desktop.AppendLine("Categories=Game;");
        desktop.AppendLine("MimeType=x-scheme-handler/dalratra;x-scheme-handler/bbclient;");
        desktop.AppendLine("StartupNotify=false");
        if (File.Exists(icon))
            desktop.AppendLine($"Icon={icon}");

        File.WriteAllText(DesktopFilePath(), desktop.ToString());
        WriteMimeDefault("x-scheme-handler/dalratra", "torrebex.desktop");
        WriteMimeDefault("x-scheme-handler/bbclient", "torrebex.desktop");

        // These tools may be absent. Try ignores failures, so the files already written remain the
        // registration.
        Try("update-desktop-database", applications);
        Try("xdg-mime", "default", "torrebex.desktop", "x-scheme-handler/dalratra");
        Try("xdg-mime", "default", "torrebex.desktop", "x-scheme-handler/bbclient");
    }

    private static void RegisterMac()
    {
        var source = AppPaths.MacAppBundle();
        var installed = AppPaths.InstalledMacApp;
        // Defaults to the running bundle, or to the installed path when not running from a bundle.
        var protocolApp = source ?? installed;

        // Copies only when running from a different location whose VERSION text differs from the
        // installed copy's. A matching VERSION falls to the branch below and keeps the installed
        // bundle.
        if (source is not null && !PathsEqual(source, installed) &&
            !SameAppVersion(source, installed))
        {
            // Install a real copy of the running bundle so website links
            // keep working after the original copy moves.
            Directory.CreateDirectory(Path.Combine(AppPaths.Home(), "Applications"));
            // Copying into a sibling .incoming directory first means the installed bundle is
            // replaced only once a full copy exists. A stale .incoming from an earlier run is
            // cleared beforehand.
            var incoming = installed + ".incoming";
            if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
            CopyDirectory(source, incoming);
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
            Directory.Move(incoming, installed);
            protocolApp = installed;
            // Removes the quarantine attribute recursively from the installed copy.
            Try("xattr", "-dr", "com.apple.quarantine", installed);
        }
        else if (Directory.Exists(installed))
        {
            protocolApp = installed;
        }
        if (!Directory.Exists(protocolApp)) return;

        var lsregister = "/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister";
        // -f forces Launch Services to register the bundle and the URL schemes it declares.
        if (File.Exists(lsregister))
            Try(lsregister, "-f", protocolApp);

        File.WriteAllText(Path.Combine(AppPaths.DataDir, "protocol-app.txt"), protocolApp + "\n");
    }

    private static void WriteMimeDefault(string mime, string desktopName)
    {
        var path = Path.Combine(AppPaths.Home(), ".config", "mimeapps.list");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var lines = File.Exists(path)
            ? File.ReadAllLines(path).ToList()
            : [];
        // Adds the section header at the top when no line matches it after trimming.
        if (!lines.Any(l => l.Trim().Equals("[Default Applications]", StringComparison.OrdinalIgnoreCase)))
            lines.Insert(0, "[Default Applications]");
        // Drops entries for this type in any section, then adds one just below the header, e.g.
        // "x-scheme-handler/dalratra=torrebex.desktop".
        lines.RemoveAll(l => l.StartsWith(mime + "=", StringComparison.OrdinalIgnoreCase));
        var at = lines.FindIndex(l => l.Trim().Equals("[Default Applications]", StringComparison.OrdinalIgnoreCase));
        // at cannot be -1 here because the header was ensured above.
        lines.Insert(at + 1, $"{mime}={desktopName}");
        File.WriteAllLines(path, lines);
    }

    private static void RemoveMimeHandlers()
    {
        var path = Path.Combine(AppPaths.Home(), ".config", "mimeapps.list");
        if (!File.Exists(path)) return;
        // Only the two scheme lines are removed; the section header and other entries stay.
        var kept = File.ReadAllLines(path)
            .Where(l => !l.StartsWith("x-scheme-handler/dalratra=", StringComparison.OrdinalIgnoreCase)
                     && !l.StartsWith("x-scheme-handler/bbclient=", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        File.WriteAllLines(path, kept);
    }

    private static string DesktopFilePath() =>
        Path.Combine(AppPaths.Home(), ".local", "share", "applications", "torrebex.desktop");

    private static bool SameAppVersion(string sourceApp, string installedApp)
    {
        var source = Path.Combine(sourceApp, "Contents", "Resources", "VERSION");
        var installed = Path.Combine(installedApp, "Contents", "Resources", "VERSION");
        // A missing installed VERSION forces a fresh copy, while a missing source VERSION keeps
        // the installed bundle.
        if (!File.Exists(installed)) return false;
        if (!File.Exists(source)) return true;
        return File.ReadAllText(source).Trim() == File.ReadAllText(installed).Trim();
    }

    private static void Try(string fileName, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            // Waits at most 8000 ms. A tool that fails to start or throws is ignored.
            process?.WaitForExit(8000);
        }
        catch { }
    }

    public static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Overwrites existing files. On Unix the permission bits are copied too, so executables in
        // the bundle stay runnable, and any failure there is ignored.
        foreach (var file in Directory.GetFiles(source))
        {
            var target = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, target, true);
            try
            {
                if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                {
                    var mode = File.GetUnixFileMode(file);
                    File.SetUnixFileMode(target, mode);
                }
            }
            catch { }
        }
        // Subdirectories are copied recursively under the same names.
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(destination, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Compares full paths with any trailing separator removed: ordinally on Linux,
    /// case-insensitively elsewhere.
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
}
