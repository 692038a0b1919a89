/*
 * Checks process-wide parts of the launcher. TempHome points HOME at a fresh folder and clears
 * XDG_DATA_HOME, so every AppPaths value resolves under it, then restores both on dispose. The
 * tests cover the self test, the endpoint's refusals, ClientCatalog's fallback year, protocol
 * registration and its removal, and ProcessList's case-insensitive matching.
 */
using System.Diagnostics;
using System.Net;
using Xunit;

// HOME, the local endpoint's port and the queue of Play links are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveLix.Tests;

/// <summary>Points HOME at a new temporary folder until disposed.</summary>
internal sealed class TempHome : IDisposable
{
    /// <summary>
    /// Captured by field initializers before the constructor changes them; a null value is restored
    /// by removing the variable.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Path { get; } = Directory.CreateTempSubdirectory("torrebex-").FullName;

    public TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Path);
        // With XDG_DATA_HOME unset, DataDir falls back to HOME/.local/share off macOS.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        try
        {
            // A folder that cannot be deleted is left behind rather than failing the test.
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

public class LauncherTests
{
    [Fact]
    public void SelfTestPasses()
    {
        using var home = new TempHome();
        Assert.Equal(0, Program.Main(["--self-test"]));
    }

    [Fact]
    public async Task LocalEndpointRefusesRequestsWithoutAPlayLink()
    {
        using var home = new TempHome();
        // The endpoint may already be running from another test; a second Start does nothing.
        LocalJoinServer.Start();
        using var http = new HttpClient();
        var noLink = await http.PostAsync("http://127.0.0.1:17341/join", new StringContent("hello"));
        var otherPath = await http.PostAsync("http://127.0.0.1:17341/play",
            new StringContent("dalratra://place=1&ticket=t"));
        Assert.Equal(HttpStatusCode.BadRequest, noLink.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, otherPath.StatusCode);
        // The second request holds a valid link but the wrong path, so an empty queue shows that
        // neither request was queued.
        Assert.Null(LaunchRequests.Consume());
    }

    [Fact]
    public void CatalogGivesOtherYearsThe2020ClientAndItsDevClient()
    {
        var other = ClientCatalog.Select("2019", false);
        Assert.Equal(("Dalratra 2020 Client", "DalratraPlayer.exe", "2020"), (other.DisplayName, other.ExeName, other.Folder));
        var dev = ClientCatalog.Select("2020", true);
        Assert.Equal(("Dalratra 2020 Dev Client", "2020dev"), (dev.DisplayName, dev.Folder));
    }

    [Fact]
    public void RegistersOnLinuxAndUnregistersFromTheCommandLine()
    {
        using var home = new TempHome();
        ProtocolRegistration.Register();
        Assert.True(ProtocolRegistration.IsRegistered());
        var entry = File.ReadAllText(Path.Combine(home.Path, ".local", "share", "applications", "torrebex.desktop"));
        // The entry lives under HOME/.local/share/applications and runs the quoted binary path
        // with %u.
        Assert.Contains($"Exec=\"{AppPaths.InstalledBinary}\" %u", entry);

        Assert.Equal(0, Program.Main(["--unregister"]));
        Assert.False(ProtocolRegistration.IsRegistered());
        // After unregistering, mimeapps.list still exists but names neither scheme handler.
        var mime = File.ReadAllText(Path.Combine(home.Path, ".config", "mimeapps.list"));
        Assert.DoesNotContain("x-scheme-handler/dalratra", mime);
        Assert.DoesNotContain("x-scheme-handler/bbclient", mime);
    }

    [Fact]
    public void StopMatchingStopsOnlyProcessesNamingAClientInAnyCase()
    {
        // The extra argument becomes the shell's $0 and appears in ps output. The trailing ";
        // true" keeps sh alive as a separate process instead of replacing itself with sleep.
        using var client = Process.Start("sh", ["-c", "sleep 60; true", "dalratravoice.exe"]);
        using var other = Process.Start("sh", ["-c", "sleep 60; true", "Notepad.exe"]);
        var stopped = new List<string>();
        try
        {
            // The name differs from the command line only in letter case; exactly one stop must be
            // logged.
            ProcessList.StopMatching(["DalratraVoice.exe"], stopped.Add);
            Assert.True(client.WaitForExit(5000));
            Assert.False(other.HasExited);
            Assert.Single(stopped);
        }
        finally
        {
            // The matching process was already stopped, so only the other one is left to kill.
            other.Kill();
        }
    }
}
