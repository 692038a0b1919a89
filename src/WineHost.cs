/*
 * Finds a working Wine, sets up a private prefix and launches the Windows clients through it. Find
 * tries its sources in a fixed order: an environment override, macOS shell lookups, the PATH,
 * fixed install paths, a macOS-only disk search, and last Flatpak. Every candidate except the
 * override and Flatpak must pass WineRuns, which looks for "wine-" in the output of --version. The
 * chosen WineInstallation then goes to StartInfo, which builds every launch: wineboot and reg.exe
 * from EnsurePrefix and EnsureWineTweaks, and the game from StartClient. StartInfo sets WINEARCH
 * only while the prefix has no system.reg, so EnsurePrefix belongs before any client start.
 * ILauncherUi, also declared here, is the set of window actions the launcher calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BriveLix;

// Runs the Windows clients with Wine on a private prefix.
internal static class WineHost
{
    /// <summary>
    /// Returns the first usable Wine in the order below, or null when every source fails. FileName
    /// is what gets run, and DisplayName is what gets shown. For the shell and disk-search cases
    /// those two can differ, because FileName holds the resolved binary.
    /// </summary>
    public static WineInstallation? Find()
    {
        var explicitPath = Environment.GetEnvironmentVariable("DALRATRA_WINE");
        // An override that names an existing file is used without the --version probe. A blank
        // override, or one whose file is gone, falls through to the searches below.
        if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath))
        {
            return new WineInstallation {FileName = explicitPath, DisplayName = explicitPath};
        }

        // A Wine that fails is worse than none. On macOS the trustworthy copy is the one
        // that already runs in Terminal; try it before anything else.
        if (OperatingSystem.IsMacOS())
        {
            var mac = FindWorkingMacWine();
            if (mac is not null)
            {
                return new WineInstallation {FileName = mac, DisplayName = mac};
            }
        }

        // wine is tried before wine64. A candidate that exists but fails WineRuns does not end the
        // loop, so the other name is still tried.
        foreach (var binary in new[] {"wine", "wine64"})
        {
            var onPath = Which(binary);
            if (onPath is not null && WineRuns(onPath))
            {
                return new WineInstallation {FileName = onPath, DisplayName = onPath};
            }
        }

        // Candidates are checked in list order. Paths that are missing or fail the version probe
        // are skipped.
        foreach (var path in KnownBinaries())
        {
            if (File.Exists(path) && WineRuns(path))
            {
                return new WineInstallation {FileName = path, DisplayName = path};
            }
        }

        // The login shell may know a Wine that this process's PATH does not.
        // Ask the shell first, and only then go hunting.
        if (OperatingSystem.IsMacOS())
        {
            // LoginShellWhich tries zsh and then bash for each name. wine64 is asked for only when
            // neither shell reports wine.
            var fromShell = LoginShellWhich("wine") ?? LoginShellWhich("wine64");
            // The shell may report a symlink or a wrapper script, so the path is resolved before
            // the probe. FileName gets the real binary, while DisplayName keeps the path the shell
            // printed.
            if (fromShell is not null && WineRuns(ResolveWine(fromShell)))
            {
                return new WineInstallation {FileName = ResolveWine(fromShell), DisplayName = fromShell};
            }

            // SearchWineBinaries can walk five directory levels under several roots, so it runs
            // only after every cheaper lookup has failed.
            var searched = SearchWineBinaries();
            if (searched is not null && WineRuns(ResolveWine(searched)))
            {
                return new WineInstallation {FileName = ResolveWine(searched), DisplayName = searched};
            }
        }

        // Flatpak counts as installed when `flatpak info` succeeds, and it is not probed with
        // --version. StartInfo never sets Environment for Flatpak, so the prefix, debug level and
        // DLL overrides travel as --env options instead. The app ID stays last so that StartInfo
        // can insert WINEARCH just before it.
        if (Which("flatpak") is not null && FlatpakWineInstalled())
        {
            return new WineInstallation
            {
                FileName = "flatpak",
                Flatpak = true,
                DisplayName = "Flatpak Wine",
                LeadArguments =
                [
                    "run", "--filesystem=host",
                    "--env=WINEPREFIX=" + AppPaths.WinePrefix,
                    "--env=WINEDEBUG=-all",
                    "--env=WINEDLLOVERRIDES=" + HeadlessWineOverrides,
                    "org.winehq.Wine",
                ],
            };
        }

        return null;
    }

    /// <summary>
    /// Builds platform-specific help text. On macOS it points at the Wine that works in Terminal
    /// and a /usr/local/bin/wine shortcut; elsewhere it lists package-manager commands and the
    /// 32-bit package note.
    /// </summary>
    public static string MissingWineMessage()
    {
        if (OperatingSystem.IsMacOS())
        {
            return
                "Dalratra could not start the Wine that works in Terminal.\n\n" +
                "Do not create /usr/local/bin/wine. If that shortcut exists, remove it in Terminal:\n\n" +
                "  sudo rm -f /usr/local/bin/wine\n\n" +
                "Then click Play again.";
        }

        return
            "Wine was not found, so the game cannot start yet.\n\n" +
            "The 2016, 2018 and 2020 clients are Windows programs. Install Wine 9 or newer, " +
            "then open Dalratra again.\n\n" +
            "  Debian, Ubuntu and Mint:\n" +
            "    sudo dpkg --add-architecture i386\n" +
            "    sudo apt update\n" +
            "    sudo apt install wine\n\n" +
            "  Fedora: sudo dnf install wine\n" +
            "  Arch: sudo pacman -S wine\n\n" +
            "These clients are 32-bit. Wine 10 can run them directly. If Wine says it cannot " +
            "run a 32-bit program, also install the 32-bit Wine package (wine32 on Debian and Ubuntu).";
    }

    /// <summary>
    /// Hands the client executable names to ProcessList.StopMatching, which reports through the log
    /// callback.
    /// </summary>
    public static void StopClients(Action<string> log)
    {
        ProcessList.StopMatching(ClientExeNames, log);
    }

    /// <summary>
    /// Value for WINEDLLOVERRIDES. In Wine's override syntax an empty value after '=' disables the
    /// listed DLLs, so mscoree and mshtml both stay off. It is used by StartInfo and by the Flatpak
    /// lead arguments.
    /// </summary>
    private const string HeadlessWineOverrides = "mscoree,mshtml=";

    /// <summary>
    /// Ensures the prefix has a registry before a client runs, and treats system.reg as the sign of
    /// a finished prefix. It makes at most two wineboot runs, first with --init and then with no
    /// arguments. If neither leaves system.reg, their combined output becomes the IOException
    /// message. The tweaks are reapplied on every call, even when the prefix already existed.
    /// </summary>
    public static void EnsurePrefix(WineInstallation wine, Action<string> log, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        var systemReg = Path.Combine(AppPaths.WinePrefix, "system.reg");
        if (File.Exists(systemReg))
        {
            EnsureWineTweaks(wine, log);
            return;
        }

        // A directory with no system.reg is a prefix that the previous attempt
        // never finished creating. Remove it, and if the first attempt still
        // leaves no registry, give it one clean attempt before giving up.
        if (Directory.Exists(AppPaths.WinePrefix))
        {
            log("Removing an unfinished Wine prefix.");
            // Deleting a half-built prefix lets wineboot start from an empty directory. If the
            // delete fails, its exception propagates to the caller.
            Directory.Delete(AppPaths.WinePrefix, recursive: true);
        }

        log("Creating a Wine prefix at " + AppPaths.WinePrefix);
        var output = RunWineboot(wine, log, cancellationToken, "--init");
        if (!File.Exists(systemReg))
        {
            // The second attempt also starts clean, so nothing the --init run left behind carries
            // over.
            if (Directory.Exists(AppPaths.WinePrefix))
            {
                Directory.Delete(AppPaths.WinePrefix, recursive: true);
            }

            output += "\n" + RunWineboot(wine, log, cancellationToken);
        }

        if (!File.Exists(systemReg))
        {
            // Only the end of the output is kept. For example, 5000 characters of wineboot output
            // shrink to their final 1200. Blank output is replaced by a fixed sentence.
            var tail = !string.IsNullOrWhiteSpace(output)
                ? (output.Length <= 1200 ? output : output[^1200..])
                : "Wine exited before it created the prefix.";
            throw new IOException("Wine could not create a prefix for the Dalratra client.\n\n" + tail.Trim());
        }

        EnsureWineTweaks(wine, log);
    }

    // Cursor warping, needed for 3D rotation, is forced globally as well as
    // per client through AppDefaults entries.
    public static void EnsureWineTweaks(WineInstallation wine, Action<string> log)
    {
        // Writes a .reg file into the data directory and imports it with Wine's reg.exe. Any
        // exception only logs a warning, so the tweaks never stop a launch. If the import is still
        // running after ten seconds, the method returns without a log line.
        try
        {
            var regFile = Path.Combine(AppPaths.DataDir, "dalratra-wine-tweaks.reg");
            // Registry text in regedit format with CRLF line ends. Global DirectInput, X11 and Mac
            // driver keys force mouse warping, and X11 also grabs the pointer and fullscreen.
            // Per-executable AppDefaults force warping for each player, and the 2016 and 2018
            // players also report Windows 7.
            var reg = "Windows Registry Editor Version 5.00\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\DirectInput]\r\n\"MouseWarpOverride\"=\"force\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\X11 Driver]\r\n\"MouseWarpOverride\"=\"force\"\r\n" +
                      "\"GrabFullscreen\"=\"Y\"\r\n\"GrabPointer\"=\"Y\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\Mac Driver]\r\n\"MouseWarpOverride\"=\"force\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\AppDefaults\\DalratraPlayer2018.exe]\r\n\"Version\"=\"win7\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\AppDefaults\\DalratraPlayer2018.exe\\DirectInput]\r\n\"MouseWarpOverride\"=\"force\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\AppDefaults\\DalratraPlayer2016.exe]\r\n\"Version\"=\"win7\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\AppDefaults\\DalratraPlayer2016.exe\\DirectInput]\r\n\"MouseWarpOverride\"=\"force\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\AppDefaults\\DalratraPlayer.exe\\DirectInput]\r\n\"MouseWarpOverride\"=\"force\"\r\n\r\n" +
                      "[HKEY_CURRENT_USER\\Software\\Wine\\AppDefaults\\DalratraPlayer2021.exe\\DirectInput]\r\n\"MouseWarpOverride\"=\"force\"\r\n";
            // The file is rewritten on every call, so hand edits to it do not survive the next
            // launch.
            File.WriteAllText(regFile, reg);
            // reg.exe runs inside the prefix through the same StartInfo path as the clients. Its
            // streams are redirected away from the launcher's console.
            var info = StartInfo(wine, "reg.exe", "IMPORT", regFile);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using var process = Process.Start(info);
            if (process is not null && process.WaitForExit(10_000))
            {
                log($"Applied Wine mouse & compatibility tweaks (code {process.ExitCode}).");
            }
        }
        catch (Exception ex)
        {
            log("Wine tweaks warning: " + ex.Message);
        }
    }

    // wineboot can take a while and writes almost nothing on success,
    // so the caller watches the prefix itself rather than its exit code.
    // It can also hang without ever finishing; cap the wait and surface it as a real error.
    private static string RunWineboot(WineInstallation wine, Action<string> log,
        CancellationToken cancellationToken, params string[] arguments)
    {
        var info = StartInfo(wine, "wineboot", arguments);
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using var process = Process.Start(info) ?? throw new IOException("Wine could not be started.");
        // Both streams start reading before the wait, so wineboot cannot stall on a full pipe
        // while WaitForExit blocks.
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        // wineboot gets 180 seconds. After that the whole process tree is killed, any kill error
        // is ignored, and a TimeoutException leaves EnsurePrefix without a second attempt.
        if (!process.WaitForExit(180_000))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            throw new TimeoutException("Wine took too long to set up its prefix.");
        }

        // The token is checked here, once wineboot has exited. It is also passed to the two
        // pending reads.
        cancellationToken.ThrowIfCancellationRequested();
        // stdout comes before stderr. The log line keeps at most the last 2000 characters, while
        // the full trimmed text is returned for EnsurePrefix's error message.
        var messages = (stdoutTask.GetAwaiter().GetResult() + "\n" + stderrTask.GetAwaiter().GetResult()).Trim();
        log($"wineboot exit {process.ExitCode}" +
            (messages.Length > 0 ? ": " + (messages.Length <= 2000 ? messages : messages[^2000..]) : ""));
        return messages;
    }

    /// <summary>
    /// Starts a client and returns at once, leaving the running Process with the caller. Pump
    /// drains both streams in the background and logs each one when it closes.
    /// </summary>
    public static Process StartClient(WineInstallation wine, string exePath, string workingDirectory,
        IReadOnlyList<string> arguments, Action<string> log)
    {
        // A missing working directory is created first, so the client always starts inside it.
        if (!Directory.Exists(workingDirectory))
        {
            Directory.CreateDirectory(workingDirectory);
        }

        var info = StartInfo(wine, exePath, arguments.ToArray());
        info.WorkingDirectory = workingDirectory;
        info.RedirectStandardError = true;
        info.RedirectStandardOutput = true;

        var process = Process.Start(info) ?? throw new IOException("Wine could not start the Dalratra client.");
        Pump(process.StandardOutput, log);
        Pump(process.StandardError, log);
        return process;
    }

    /// <summary>
    /// Builds the start info for running a Windows program or Wine tool in the private prefix, with
    /// quiet debug output and the DLL overrides. On macOS, a non-Flatpak Wine runs through a login
    /// zsh command line. Flatpak gets its lead arguments and then the program. Any other Wine
    /// binary runs directly, with the settings placed in Environment. WINEARCH=win64 is added only
    /// while system.reg is missing, which is when the prefix is about to be created.
    /// </summary>
    public static ProcessStartInfo StartInfo(WineInstallation wine, string windowsProgram, params string[] arguments)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        // When no file exists at the given name, ResolveWine returns it unchanged. That is how the
        // bare "flatpak" command passes through.
        var wineExecutable = ResolveWine(wine.FileName);
        var start = new ProcessStartInfo
        {
            UseShellExecute = false,
            WorkingDirectory = Directory.Exists(AppPaths.DataDir) ? AppPaths.DataDir : AppPaths.Home(),
        };

        var prefixExists = File.Exists(Path.Combine(AppPaths.WinePrefix, "system.reg"));
        if (OperatingSystem.IsMacOS() && !wine.Flatpak)
        {
            // Run Wine through a login zsh, the way it runs in Terminal.
            var command = new System.Text.StringBuilder();
            command.Append("export WINEPREFIX=").Append(ShQuote(AppPaths.WinePrefix)).Append("; ");
            // On macOS, wineboot is the one program left with Wine's default debug output, and
            // that output then ends up in the text RunWineboot returns.
            if (!string.Equals(windowsProgram, "wineboot", StringComparison.OrdinalIgnoreCase))
            {
                command.Append("export WINEDEBUG=-all; ");
            }
            command.Append("export WINEDLLOVERRIDES=").Append(ShQuote(HeadlessWineOverrides)).Append("; ");
            // The Homebrew bin directories go ahead of the login PATH, so helper programs
            // installed there are found first.
            command.Append("export PATH=\"/opt/homebrew/bin:/usr/local/bin:$PATH\"; ");
            if (!prefixExists)
            {
                command.Append("export WINEARCH=win64; ");
            }

            // exec replaces zsh with Wine, so the caller's Process is Wine itself rather than a
            // wrapper shell. Every word is single-quoted by ShQuote, which keeps spaces in paths
            // intact.
            command.Append("exec ").Append(ShQuote(wineExecutable));
            command.Append(' ').Append(ShQuote(windowsProgram));
            foreach (var argument in arguments)
            {
                command.Append(' ').Append(ShQuote(argument));
            }

            start.FileName = "/bin/zsh";
            // -l makes zsh a login shell, so its profile files shape the environment. -c runs the
            // command string built above.
            start.ArgumentList.Add("-lc");
            start.ArgumentList.Add(command.ToString());
            return start;
        }

        start.FileName = wineExecutable;
        var leadArguments = wine.LeadArguments.ToList();
        // Example: the lead list ends with org.winehq.Wine, so inserting at Count - 1 puts
        // --env=WINEARCH=win64 just before the app ID. There, flatpak run still reads it as one of
        // its own options.
        if (wine.Flatpak && !prefixExists && leadArguments.Count > 0)
        {
            leadArguments.Insert(leadArguments.Count - 1, "--env=WINEARCH=win64");
        }
        foreach (var argument in leadArguments)
        {
            start.ArgumentList.Add(argument);
        }

        start.ArgumentList.Add(windowsProgram);
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        // Flatpak already carries these settings in its --env lead arguments.
        if (!wine.Flatpak)
        {
            start.Environment["WINEPREFIX"] = AppPaths.WinePrefix;
            start.Environment["WINEDEBUG"] = "-all";
            start.Environment["WINEDLLOVERRIDES"] = HeadlessWineOverrides;
            if (!prefixExists)
            {
                start.Environment["WINEARCH"] = "win64";
            }

            // Put the chosen Wine's own directory first on PATH so its helper
            // binaries win over copies from another install.
            var bin = Path.GetDirectoryName(wineExecutable);
            // A bare command name has no directory part, and PATH is then left as inherited.
            if (!string.IsNullOrEmpty(bin))
            {
                // Example: with Wine at /opt/wine/bin/wine and PATH set to /usr/bin, the child's
                // PATH becomes /opt/wine/bin:/usr/bin. The fixed default is used only when PATH is
                // unset.
                var path = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin:/usr/sbin:/sbin";
                start.Environment["PATH"] = bin + ":" + path;
            }
        }

        return start;
    }

    // Follow symlinks and Homebrew's wrapper scripts down to the real Wine binary.
    private static string ResolveWine(string path)
    {
        // At most eight hops are followed. The seen set stops a link loop by returning the first
        // full path that repeats. If a hop reaches a missing file, the original input is returned.
        // A file that is neither a link nor a recognized script ends the walk with its full path.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var current = path;
        for (var hop = 0; hop < 8; hop++)
        {
            if (!File.Exists(current))
            {
                return path;
            }

            var full = Path.GetFullPath(current);
            if (!seen.Add(full))
            {
                return full;
            }

            string? link = null;
            try
            {
                // LinkTarget is null for a regular file. An error while reading it is treated the
                // same way.
                link = new FileInfo(full).LinkTarget;
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(link))
            {
                // Example: /usr/local/bin/wine pointing to ../Cellar/wine/bin/wine is combined
                // with /usr/local/bin and normalized to /usr/local/Cellar/wine/bin/wine.
                current = Path.IsPathRooted(link) ? link : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(full)!, link));
                continue;
            }

            // Homebrew's `wine` is a script that names the real binary on its `exec` line,
            // and that line is not always the first; take it from the file itself.
            var realBinary = WinePathInsideScript(full);
            if (realBinary is not null)
            {
                current = realBinary;
                continue;
            }

            return full;
        }

        // This is reached only after eight hops that each moved on. The last target is returned
        // even if it is still a link or a script.
        return current;
    }

    /// <summary>
    /// Returns the first double-quoted path that ends in /wine and exists, taken from a line that
    /// starts with exec or contains /wine. Non-scripts and unreadable files give null.
    /// </summary>
    private static string? WinePathInsideScript(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[2];
            // Only files beginning with #! count as scripts, so a binary is rejected after reading
            // two bytes.
            if (stream.Read(head, 0, 2) < 2 || head[0] != '#' || head[1] != '!')
            {
                return null;
            }

            // Rewinding lets the reader see the whole file, including the #! line.
            stream.Position = 0;
            using var reader = new StreamReader(stream);
            foreach (var raw in reader.ReadToEnd().Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("exec ", StringComparison.Ordinal) && !line.Contains("/wine", StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: exec "/opt/x/bin/wine" "$@" splits on quotes into "exec ",
                // "/opt/x/bin/wine", " ", "$@" and "", so element 1 is the path. An unquoted path,
                // or one ending in /wine64, is not picked up.
                var quoted = line.Split('"');
                if (quoted.Length >= 2 && quoted[1].EndsWith("/wine", StringComparison.Ordinal) && File.Exists(quoted[1]))
                {
                    return quoted[1];
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Wraps the value in single quotes for a POSIX shell, turning each embedded quote into '\''
    /// (close, escaped quote, reopen). Example: it's becomes 'it'\''s'.
    /// </summary>
    private static string ShQuote(string value)
    {
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Returns the first folder under drive_c/users whose name is not Public, or null if there is
    /// none or the prefix lacks the folder. When there are several, the order from GetDirectories
    /// decides.
    /// </summary>
    public static string? WineUserDir()
    {
        var users = Path.Combine(AppPaths.WinePrefix, "drive_c", "users");
        if (!Directory.Exists(users))
        {
            return null;
        }

        foreach (var candidate in Directory.GetDirectories(users))
        {
            if (!Path.GetFileName(candidate).Equals("Public", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    private static void Pump(StreamReader reader, Action<string> log)
    {
        // Reads the stream to its end on a thread-pool task, so the child never blocks on a full
        // pipe. Only the first 4000 characters are kept and later ones are discarded. The kept
        // text is logged once, when the stream ends or a read throws.
        _ = Task.Run(async () =>
        {
            var kept = new System.Text.StringBuilder();
            var buffer = new char[2048];
            try
            {
                while (true)
                {
                    var read = await reader.ReadAsync(buffer);
                    if (read <= 0)
                    {
                        break;
                    }

                    if (kept.Length < 4000)
                    {
                        // Example: with 3500 characters kept and 2048 just read, only 500 are
                        // appended, and the 4000 cap is reached.
                        kept.Append(buffer, 0, Math.Min(read, 4000 - kept.Length));
                    }
                }
            }
            catch
            {
            }

            if (kept.Length > 0)
            {
                log(kept.ToString().Trim());
            }
        });
    }

    private static IEnumerable<string> KnownBinaries()
    {
        // Fixed install locations, tried in order by Find after the PATH search. They cover
        // Homebrew, system and app-bundle installs, plus /usr/bin/wine. The caller skips entries
        // that do not exist.
        var home = AppPaths.Home();
        // Also check Homebrew and app-bundle Wine builds that are not on PATH.
        var paths = new List<string>
        {
            "/opt/homebrew/bin/wine",
            "/opt/homebrew/bin/wine64",
            "/usr/local/bin/wine",
            "/usr/local/bin/wine64",
            "/usr/bin/wine",
            "/Applications/Wine Staging.app/Contents/Resources/wine/bin/wine",
            "/Applications/Wine Stable.app/Contents/Resources/wine/bin/wine",
            Path.Combine(home, "Applications", "Wine Staging.app", "Contents", "Resources", "wine", "bin", "wine"),
            // Also try CrossOver bundles.
            "/Applications/CrossOver.app/Contents/SharedSupport/CrossOver/bin/wine",
            Path.Combine(home, "Applications", "CrossOver.app", "Contents", "SharedSupport", "CrossOver", "bin", "wine"),
            "/Applications/Whisky.app/Contents/Resources/Libraries/Wine/bin/wine64",
            "/Applications/Whisky.app/Contents/Resources/Wine/bin/wine64",
            "/Applications/Wine Stable.app/Contents/Resources/wine/bin/wine",
            "/Applications/Wine Stable.app/Contents/Resources/wine/bin/wine64",
        };
        // Apple's Game Porting Toolkit.
        paths.Add("/usr/local/opt/game-porting-toolkit/bin/wine64");
        return paths;
    }

    private static bool FlatpakWineInstalled()
    {
        // Returns true when `flatpak info` for the Wine app exits with code 0 within eight
        // seconds. A timeout, a failed start or any exception counts as not installed.
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "flatpak",
                ArgumentList = {"info", "org.winehq.Wine"},
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null)
            {
                return false;
            }

            if (!process.WaitForExit(8000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return false;
            }

            return process.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private static string? LoginShellWhich(string command)
    {
        // Asks an interactive login shell for `command -v`, trying zsh and then bash, and gives
        // each shell five seconds. Profile scripts can print lines of their own, so the last
        // output line that is an absolute path to an existing file is taken.
        foreach (var shell in new[] {"/bin/zsh", "/bin/bash"})
        {
            try
            {
                if (!File.Exists(shell))
                {
                    continue;
                }

                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = shell,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    ArgumentList = {"-lic", "command -v " + command},
                });
                if (process is null)
                {
                    continue;
                }

                if (!process.WaitForExit(5000))
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch
                    {
                    }

                    continue;
                }

                var found = process.StandardOutput.ReadToEnd()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Trim())
                    .LastOrDefault(line => line.StartsWith('/') && File.Exists(line));
                if (!string.IsNullOrEmpty(found))
                {
                    return found;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    // A /usr/local/bin/wine shortcut whose target is gone counts as broken.
    private static bool IsBrokenLocalShim(string path)
    {
        // Only the exact paths /usr/local/bin/wine and /usr/local/bin/wine64 are judged. A regular
        // file there is not broken, a link whose target is missing is broken, and an error reading
        // the link also counts as broken.
        var unix = path.Replace('\\', '/');
        if (!unix.Equals("/usr/local/bin/wine", StringComparison.Ordinal)
            && !unix.Equals("/usr/local/bin/wine64", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var link = new FileInfo(path).LinkTarget;
            if (string.IsNullOrEmpty(link))
            {
                return false;
            }

            // A relative target is resolved against /usr/local/bin, the directory that holds the
            // link.
            var resolved = Path.IsPathRooted(link) ? link : Path.GetFullPath(Path.Combine("/usr/local/bin", link));
            return !File.Exists(resolved);
        }
        catch
        {
            return true;
        }
    }

    private static string? FindWorkingMacWine()
    {
        // The shell's own wine entries come first, then the bundle and Homebrew candidates. Broken
        // shortcuts are skipped both before and after resolving, and the first resolved binary
        // that passes WineRuns is returned.
        foreach (var candidate in ShellWinePaths().Concat(MacWineCandidates()))
        {
            if (IsBrokenLocalShim(candidate))
            {
                continue;
            }

            var path = ResolveWine(candidate);
            if (!IsBrokenLocalShim(path) && WineRuns(path))
            {
                return path;
            }
        }

        return null;
    }

    private static IEnumerable<string> ShellWinePaths()
    {
        // Runs a login interactive zsh with /usr/local/bin removed from PATH. It yields every path
        // that `type -a` reports for wine and then wine64, in shell order. hash -r clears the
        // command cache so the edited PATH takes effect.
        if (!File.Exists("/bin/zsh"))
        {
            yield break;
        }

        string output;
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/zsh",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = {"-lic", "export PATH=$(printf '%s' \"$PATH\" | tr ':' '\\n' | grep -v '^/usr/local/bin$' | paste -sd: -); hash -r; type -a wine; type -a wine64"},
            });
            // A failed start or an eight-second timeout ends the sequence with nothing. As an
            // iterator, this runs only when FindWorkingMacWine enumerates it.
            if (process is null || !process.WaitForExit(8000))
            {
                try
                {
                    process?.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                yield break;
            }

            // The output is captured inside the try and yielded after it, because C# forbids yield
            // return in a try block that has a catch clause.
            output = process.StandardOutput.ReadToEnd();
        }
        catch
        {
            yield break;
        }

        foreach (var line in output.Split('\n'))
        {
            // Example: "wine is /opt/homebrew/bin/wine" yields /opt/homebrew/bin/wine. Lines with
            // no " is /", such as a not-found message, are skipped.
            var index = line.IndexOf(" is /", StringComparison.Ordinal);
            if (index < 0)
            {
                continue;
            }

            var path = line[(index + " is ".Length)..].Trim();
            if (path.StartsWith('/') && File.Exists(path))
            {
                yield return path;
            }
        }
    }

    private static IEnumerable<string> MacWineCandidates()
    {
        // Yields the existing app-bundle and Homebrew paths first. Then it yields every versioned
        // bin/wine under the Cellar roots, in the order the directory listing returns them.
        var home = AppPaths.Home();
        string[] apps =
        {
            "/Applications/Wine Staging.app/Contents/Resources/wine/bin/wine",
            "/Applications/Wine Stable.app/Contents/Resources/wine/bin/wine",
            Path.Combine(home, "Applications", "Wine Staging.app", "Contents", "Resources", "wine", "bin", "wine"),
            Path.Combine(home, "Applications", "Wine Stable.app", "Contents", "Resources", "wine", "bin", "wine"),
            "/opt/homebrew/bin/wine",
            "/usr/local/bin/wine",
        };
        foreach (var app in apps)
        {
            if (File.Exists(app))
            {
                yield return app;
            }
        }

        foreach (var root in new[] {"/opt/homebrew/Cellar/wine-staging", "/opt/homebrew/Cellar/wine-stable", "/usr/local/Cellar/wine-staging", "/usr/local/Cellar/wine-stable"})
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var version in Directory.GetDirectories(root))
            {
                var candidate = Path.Combine(version, "bin", "wine");
                if (File.Exists(candidate))
                {
                    yield return candidate;
                }
            }
        }
    }

    private static bool WineRuns(string path)
    {
        // A dangling /usr/local/bin shortcut is rejected without being run.
        if (IsBrokenLocalShim(path))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            // The direct probe counts the binary as working when stdout and stderr together
            // contain "wine-" within twenty seconds.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = {"--version"},
                Environment = {["WINEDEBUG"] = "-all"},
            });
            if (process is null)
            {
                return false;
            }

            if (!process.WaitForExit(20_000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return false;
            }

            // Example: output such as "wine-9.0" passes. An error message without that text falls
            // through to the macOS retry.
            if ((process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd()).Contains("wine-", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }

        // On macOS, try once more through a login zsh, as Terminal would run it.
        if (!OperatingSystem.IsMacOS() || !File.Exists("/bin/zsh"))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/zsh",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = {"-lic", "exec " + ShQuote(path) + " --version"},
            });
            if (process is null || !process.WaitForExit(20_000))
            {
                try
                {
                    process?.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return false;
            }

            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            return output.Contains("wine-", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // Last-resort bounded walk of the usual install roots.
    private static string? SearchWineBinaries()
    {
        // Roots are walked in this order and the first file found wins without being run. Find
        // probes it afterwards.
        var roots = new[]
        {
            "/Applications",
            Path.Combine(AppPaths.Home(), "Applications"),
            "/opt/homebrew",
            "/usr/local",
            "/opt/local",
            Path.Combine(AppPaths.Home(), "homebrew"),
        };
        foreach (var root in roots)
        {
            var found = FindWineFile(root, depth: 5);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private static string? FindWineFile(string directory, int depth)
    {
        // Depth-first search that checks a directory for wine and then wine64 before its
        // subdirectories. Depth 5 from a root reaches files up to five levels below it.
        // node_modules and cache folders are skipped, and an unreadable directory quietly ends its
        // own branch.
        if (depth < 0 || !Directory.Exists(directory))
        {
            return null;
        }

        try
        {
            foreach (var name in new[] {"wine", "wine64"})
            {
                var file = Path.Combine(directory, name);
                if (File.Exists(file))
                {
                    return file;
                }
            }

            foreach (var sub in Directory.EnumerateDirectories(directory))
            {
                var leaf = Path.GetFileName(sub);
                if (leaf is "node_modules" or "Cache" or "Caches")
                {
                    continue;
                }

                var found = FindWineFile(sub, depth - 1);
                if (found is not null)
                {
                    return found;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? Which(string name)
    {
        // Walks this process's PATH in order and returns the first directory holding a file of
        // that name. An unset PATH yields null.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Process image names that StopClients ends, covering the player builds and the voice program.
    /// </summary>
    private static readonly string[] ClientExeNames =
    {
        "DalratraPlayer2016.exe", "DalratraPlayer2018.exe", "DalratraPlayer2021.exe", "DalratraPlayer.exe",
        "DevDalratraPlayerBeta.exe", "DalratraVoice.exe",
    };
}

/// <summary>Common UI surface for the launcher window.</summary>
internal interface ILauncherUi
{
    /// <summary>
    /// Reports whether the launcher window has been closed.
    /// </summary>
    bool IsClosed { get; }
    void SetTitle(string title);
    void SetStatus(string text);
    /// <summary>0..100, or null for indeterminate bar while work continues.</summary>
    void SetProgress(double? percent);
    /// <summary>
    /// Hide and show toggle the window's visibility, and CloseLauncher closes it.
    /// </summary>
    void HideLauncher();
    void ShowLauncher();
    void CloseLauncher();
    /// <summary>
    /// The dialogs return tasks that the caller awaits. ShowYesNo completes with the user's yes or
    /// no as a bool.
    /// </summary>
    Task ShowInfo(string message, string title);
    Task ShowError(string message, string title);
    Task<bool> ShowYesNo(string message, string title);
}
