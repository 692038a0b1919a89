using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace BriveLix;

internal static class ProcessList
{
    /// <summary>
    /// Stops every running process whose command line names one of the executables, ignoring case,
    /// and never the launcher itself. Reads the process table with ps, as on Linux and macOS.
    /// </summary>
    public static void StopMatching(IReadOnlyCollection<string> names, Action<string> log)
    {
        string table;
        try
        {
            using var ps = Process.Start(new ProcessStartInfo
            {
                FileName = "ps",
                ArgumentList = {"-Ao", "pid=,args="},
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            if (ps is null)
            {
                return;
            }

            table = ps.StandardOutput.ReadToEnd();
            ps.WaitForExit();
        }
        catch (Exception ex)
        {
            log("Could not list running processes: " + ex.Message);
            return;
        }

        foreach (var line in table.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each line is "<pid> <command line>".
            var fields = line.Trim().Split(' ', 2);
            if (fields.Length < 2 || !int.TryParse(fields[0], out var pid) || pid == Environment.ProcessId
                || !names.Any(name => fields[1].Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
                log($"Stopped {fields[1]} (process {pid}).");
            }
            catch
            {
            }
        }
    }
}
