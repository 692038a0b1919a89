/*
 * Runs LauncherSession end to end against a site served on this machine. StandInSite is a class
 * fixture shared by SessionTests: it sets DALRATRA_WINE and DALRATRA_SITE, starts stubs/site.sh
 * and reads the served folder from its first output line. It also prepares a Wine prefix under
 * TempHome and polls until the 2018 manifest answers. RecordingUi keeps title, visibility and
 * dialog calls in order, so tests compare them as lists. One test checks a full 2018 install and
 * launch through the log and AppSettings.xml; the other checks three failures that never hide the
 * window.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace BriveLix.Tests;

/// <summary>
/// A temporary HOME with a ready Wine prefix, Debian's Wine, and stubs/site.sh serving the stand-in
/// play site on this machine.
/// </summary>
public sealed class StandInSite : IDisposable
{
    /// <summary>
    /// Must match the port in DALRATRA_SITE and in Reachable's address.
    /// </summary>
    private const int Port = 17390;
    /// <summary>
    /// Created before the constructor body runs, so the prefix and data folder land in the
    /// temporary HOME.
    /// </summary>
    private readonly TempHome _home = new();
    private readonly Process _server;

    /// <summary>The folder the stand-in serves.</summary>
    public string Folder { get; }

    public StandInSite()
    {
        Environment.SetEnvironmentVariable("DALRATRA_WINE", "/usr/bin/wine");
        Environment.SetEnvironmentVariable("DALRATRA_SITE", $"http://127.0.0.1:{Port}/");
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until a directory holds stubs/site.sh.
        while (!File.Exists(Path.Combine(root, "stubs", "site.sh")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        _server = Process.Start(new ProcessStartInfo("bash", [Path.Combine(root, "stubs", "site.sh"), Port.ToString()])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Standard error is drained asynchronously so its pipe cannot fill, while the first line
        // of standard output is read directly.
        _server.BeginErrorReadLine();
        // "Serving the stand-in play site from <folder> at <address>"
        Folder = Regex.Match(_server.StandardOutput.ReadLine() ?? "", " from (.+) at ").Groups[1].Value;
        // Find is expected to succeed because DALRATRA_WINE was set above.
        WineHost.EnsurePrefix(WineHost.Find()!, _ => { }, CancellationToken.None);
        using var http = new HttpClient();
        // Up to 50 tries, 200 ms apart, about ten seconds; after that the constructor continues
        // regardless.
        for (var i = 0; i < 50 && !Reachable(http); i++)
        {
            Thread.Sleep(200);
        }
    }

    public static string ClientFolder(string folder) =>
        Path.Combine(WineHost.WineUserDir()!, "AppData", "Local", "Dalratra", "Versions", folder);

    private static bool Reachable(HttpClient http)
    {
        try
        {
            // Result wraps connection failures in AggregateException; an error status also counts
            // as unreachable.
            return http.GetAsync($"http://127.0.0.1:{Port}/unix/2018.json").Result.IsSuccessStatusCode;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Kills the script's child processes too, not just bash.
        _server.Kill(entireProcessTree: true);
        Environment.SetEnvironmentVariable("DALRATRA_WINE", null);
        Environment.SetEnvironmentVariable("DALRATRA_SITE", null);
        // Disposed last: restores HOME and deletes the temporary folder, prefix included.
        _home.Dispose();
    }
}

/// <summary>Records the window's state changes and dialogs, and answers yes/no with Answer.</summary>
internal sealed class RecordingUi : ILauncherUi
{
    /// <summary>
    /// Add locks the list because session continuations can run on thread-pool threads.
    /// </summary>
    public List<string> Calls { get; } = [];
    public bool Answer { get; init; } = true;
    public bool IsClosed => false;
    public void SetTitle(string title) => Add("Title " + title);
    /// <summary>
    /// Status and progress are ignored, so Calls holds only title, visibility and dialog events.
    /// </summary>
    public void SetStatus(string text) { }
    public void SetProgress(double? percent) { }
    public void HideLauncher() => Add("Hide");
    public void ShowLauncher() => Add("Show");
    public void CloseLauncher() => Add("Close");

    public Task ShowInfo(string message, string title)
    {
        Add("Info " + message);
        return Task.CompletedTask;
    }

    public Task ShowError(string message, string title)
    {
        Add("Error " + message);
        return Task.CompletedTask;
    }

    public Task<bool> ShowYesNo(string message, string title)
    {
        Add("YesNo " + message);
        // Answer stands in for the player's reply to the download prompt; the default is yes.
        return Task.FromResult(Answer);
    }

    private void Add(string call)
    {
        lock (Calls)
        {
            Calls.Add(call);
        }
    }
}

public class SessionTests(StandInSite site) : IClassFixture<StandInSite>
{
    /// <summary>
    /// With CancellationToken.None, the quiet window-closing path is never taken.
    /// </summary>
    private static Task Play(ILauncherUi ui, string link) => new LauncherSession(ui, CancellationToken.None).RunAsync(link);

    [Fact]
    public async Task PlayLinkInstallsThe2018ClientAndRunsItUnderWine()
    {
        var log = Path.Combine(AppPaths.DataDir, "launcher.log");
        // Cleared so the asserted lines come only from this run.
        File.Delete(log);
        var ui = new RecordingUi();
        await Play(ui, "dalratra://place=15&ticket=abc&year=2018");

        var folder = StandInSite.ClientFolder("2018");
        Assert.Contains("<BaseUrl>https://www.playsite.example/</BaseUrl>",
            File.ReadAllText(Path.Combine(folder, "AppSettings.xml")));
        var lines = File.ReadAllText(log);
        // The trailing newline proves nothing follows the ticket: 2018 takes no --play, and the
        // link has no job.
        Assert.Contains($"Starting {Path.Combine(folder, "DalratraPlayer2018.exe")} --place 15 --ticket abc\n", lines);
        // The stand-in client is Wine's hostname.exe: its usage text shows that Wine ran it.
        Assert.Contains("Usage: hostname", lines);
        // YesNo entries are dropped because the prompt appears only when 2018 is not yet installed
        // from an earlier run in the fixture.
        Assert.Equal(["Title Dalratra 2018 Client", "Hide", "Close"], ui.Calls.Where(c => !c.StartsWith("YesNo ")));
    }

    [Fact]
    public async Task IncompleteLinksDamagedDownloadsAndNoStartNothing()
    {
        var noTicket = new RecordingUi();
        // Rejected before Wine or the network is touched, so the call list is exact.
        await Play(noTicket, "dalratra://place=15&year=2018");
        Assert.Equal(["Error The Play link is incomplete. Press Play on the website again.", "Close"], noTicket.Calls);

        // A file planted in the existing 2016 folder shows whether a rejected download leaves the
        // old install alone.
        var old = Path.Combine(StandInSite.ClientFolder("2016"), "old.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "");
        var manifest = Path.Combine(site.Folder, "unix", "2016.json");
        var original = File.ReadAllText(manifest);
        // Every 64-hex-digit run in the manifest becomes zeros, so the download fails the SHA-256
        // check. The finally block restores the manifest for later runs.
        File.WriteAllText(manifest, Regex.Replace(original, "[0-9a-f]{64}", new string('0', 64)));
        var damaged = new RecordingUi();
        try
        {
            await Play(damaged, "dalratra://place=15&ticket=abc&year=2016");
        }
        finally
        {
            File.WriteAllText(manifest, original);
        }

        Assert.Contains(damaged.Calls, c => c.StartsWith("Error ") && c.Contains("SHA-256"));
        Assert.DoesNotContain("Hide", damaged.Calls);
        Assert.True(File.Exists(old));

        var declined = new RecordingUi {Answer = false};
        // Declining returns before any folder is created, so the session ends with Close and never
        // hides the window.
        await Play(declined, "dalratra://place=15&ticket=abc&year=2020");
        Assert.Equal("Close", declined.Calls[^1]);
        Assert.DoesNotContain("Hide", declined.Calls);
        Assert.False(Directory.Exists(StandInSite.ClientFolder("2020")));
    }
}
