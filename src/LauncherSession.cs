/*
 * Runs one Play request from link to finished client. RunAsync wraps PlayAsync, so cancellation of
 * the session's token ends quietly, while any other exception is logged and shown. PlayAsync gets
 * a link, rejects one without a place or ticket, picks a ClientProfile by year, finds Wine and
 * prepares its prefix. InstallAsync then compares the manifest version with version.txt. When they
 * differ and the player agrees, it downloads, checks size and SHA-256, and unpacks the client.
 * Finally PlayAsync writes AppSettings.xml, starts the exe under Wine, hides the window until the
 * client exits and closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BriveLix;

/// <summary>
/// The Play job: takes the link, finds Wine, prepares the prefix, installs the client for the link's
/// year and runs it. Wine, network and file work stay off the UI thread.
/// </summary>
internal sealed class LauncherSession
{
    private const string Title = "Dalratra";
    /// <summary>
    /// Case-insensitive, so manifest property names in any letter case bind to UnixManifest.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new() {PropertyNameCaseInsensitive = true};

    private readonly ILauncherUi _ui;
    /// <summary>
    /// Passed to every wait, Task.Run and I/O call below; RunAsync reads its cancellation as the
    /// window closing.
    /// </summary>
    private readonly CancellationToken _token;

    public LauncherSession(ILauncherUi ui, CancellationToken token)
    {
        _ui = ui;
        _token = token;
    }

    /// <summary>Closing the window ends the session quietly; any other failure is shown.</summary>
    public async Task RunAsync(string rawUrl)
    {
        try
        {
            // The first handler applies only while _token is cancelled. Any other cancellation,
            // such as an HttpClient timeout, reaches the general handler and is shown as an error.
            await PlayAsync(rawUrl);
        }
        catch (OperationCanceledException) when (_token.IsCancellationRequested)
        {
            AppLog.Write("The launcher was closed.");
        }
        catch (Exception ex)
        {
            AppLog.Write("Play failed: " + ex);
            // The window may already be hidden (HideLauncher runs before the client wait), so it
            // is shown again for the dialog and closed once the dialog is dismissed.
            _ui.ShowLauncher();
            await _ui.ShowError(ex.Message, Title);
            _ui.CloseLauncher();
        }
    }

    private async Task PlayAsync(string rawUrl)
    {
        MacOpenUrl.HookDelegate();
        if (!ProtocolRegistration.IsRegistered())
        {
            AppLog.Write("Registering TorreBex for Play links.");
            // Runs on a worker thread, and only when IsRegistered reports false.
            await Task.Run(ProtocolRegistration.Register, _token);
        }

        var link = LaunchUrl.Parse(await WaitForLinkAsync(rawUrl));
        // A missing place or ticket ends the session with a message rather than an exception;
        // JobId may be empty and is checked below.
        if (link.PlaceId.Length == 0 || link.Ticket.Length == 0)
        {
            AppLog.Write("The Play link has no place or no ticket.");
            await _ui.ShowError("The Play link is incomplete. Press Play on the website again.", Title);
            _ui.CloseLauncher();
            return;
        }

        // DALRATRA_DEV counts only when it is exactly "1", and only years other than 2016 and 2018
        // use it. For example, year "2019" with DALRATRA_DEV=1 gives the 2020 Dev Client in folder
        // 2020dev.
        var profile = ClientCatalog.Select(link.Year, Environment.GetEnvironmentVariable("DALRATRA_DEV") == "1");
        AppLog.Write($"Play: place {link.PlaceId}, year {link.Year}, {profile.DisplayName}.");
        _ui.SetTitle(profile.DisplayName);
        _ui.SetStatus("Looking for Wine...");
        // Looked up off the UI thread; a null result is reported with MissingWineMessage instead
        // of throwing.
        var wine = await Task.Run(WineHost.Find, _token);
        if (wine is null)
        {
            AppLog.Write("Wine was not found.");
            await _ui.ShowError(WineHost.MissingWineMessage(), "Wine is needed");
            _ui.CloseLauncher();
            return;
        }

        AppLog.Write("Using Wine: " + wine.DisplayName);
        _ui.SetStatus("Preparing Wine...");
        _ui.SetProgress(null);
        await Task.Run(() =>
        {
            // Stops running clients before the prefix is prepared; both steps run in one worker
            // task, in that order.
            WineHost.StopClients(AppLog.Write);
            WineHost.EnsurePrefix(wine, AppLog.Write, _token);
        }, _token);

        // Read only after EnsurePrefix; a null result becomes an IOException that RunAsync shows.
        var userDir = WineHost.WineUserDir() ?? throw new IOException("The Wine prefix has no user folder.");
        // For the 2018 profile this is <user folder>/AppData/Local/Dalratra/Versions/2018, and exe
        // is DalratraPlayer2018.exe inside it.
        var folder = Path.Combine(userDir, "AppData", "Local", "Dalratra", "Versions", profile.Folder);
        var exe = Path.Combine(folder, profile.ExeName);
        // InstallAsync returns false only when the player declines; every other failure throws.
        if (!await InstallAsync(profile, folder, exe))
        {
            _ui.CloseLauncher();
            return;
        }

        // Rewritten on every launch, even when nothing was installed, and always with the
        // profile's BaseUrl; DALRATRA_SITE changes only the manifest address.
        await File.WriteAllTextAsync(Path.Combine(folder, "AppSettings.xml"), profile.AppSettings, _token);
        var arguments = new List<string>();
        if (profile.PlayFlag)
        {
            arguments.Add("--play");
        }

        // With the 2018 profile (no --play), place 15, ticket abc and no job, the arguments are
        // "--place 15 --ticket abc"; the 2020 clients put "--play" first.
        arguments.AddRange(["--place", link.PlaceId, "--ticket", link.Ticket]);
        if (link.JobId.Length > 0)
        {
            arguments.AddRange(["--job", link.JobId]);
        }

        AppLog.Write("Starting " + exe + " " + string.Join(" ", arguments));
        _ui.SetStatus("Starting " + profile.DisplayName + "...");
        using var client = WineHost.StartClient(wine, exe, folder, arguments, AppLog.Write);
        // Hidden only after StartClient returns, so a failed start leaves the window visible for
        // the error dialog.
        _ui.HideLauncher();
        // Cancelling _token ends this wait with OperationCanceledException, so ExitCode is logged
        // only after a normal exit.
        await client.WaitForExitAsync(_token);
        AppLog.Write($"The client exited with code {client.ExitCode}.");
        _ui.CloseLauncher();
    }

    /// <summary>
    /// The link from the command line, else a queued one, else one macOS delivers; with none, waits
    /// for the local endpoint or macOS until the window closes.
    /// </summary>
    private async Task<string> WaitForLinkAsync(string rawUrl)
    {
        // A non-blank argument wins; otherwise the oldest queued link is taken.
        var url = string.IsNullOrWhiteSpace(rawUrl) ? LaunchRequests.Consume() : rawUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            // MacOpenUrl.WaitForUrl is given a three-second limit and the session token.
            url = await MacOpenUrl.WaitForUrl(TimeSpan.FromSeconds(3), _token);
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            AppLog.Write("No Play link yet; waiting for one.");
            _ui.SetStatus("Press Play on the website to join a game.");
            // Polls only the queue, every 250 ms. The loop ends on a non-blank link, or when
            // Task.Delay throws because the token was cancelled.
            while (string.IsNullOrWhiteSpace(url = LaunchRequests.Consume()))
            {
                await Task.Delay(250, _token);
            }
        }

        return url;
    }

    /// <summary>
    /// Makes sure the manifest's version of the client is in its folder. Returns false when the
    /// player declines the download.
    /// </summary>
    private async Task<bool> InstallAsync(ClientProfile profile, string folder, string exe)
    {
        var site = Environment.GetEnvironmentVariable("DALRATRA_SITE");
        // Plain concatenation, so a DALRATRA_SITE value must end in "/". A site ending in "/" and
        // the 2018 profile give <site>unix/2018.json.
        var manifestUrl = (string.IsNullOrWhiteSpace(site) ? profile.BaseUrl : site) + "unix/" + profile.Folder + ".json";
        // One client per install, so the manifest request and the download carry the same
        // User-Agent.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TorreBex/" + Program.LauncherVersion);
        _ui.SetStatus("Checking for updates...");
        AppLog.Write("Reading " + manifestUrl);
        var manifest = await http.GetFromJsonAsync<UnixManifest>(manifestUrl, ManifestJson, _token)
                       ?? throw new InvalidDataException("The client manifest is empty.");
        var platform = OperatingSystem.IsMacOS() ? "mac" : "linux";
        // The manifest must list a "mac" or "linux" entry for the running system.
        if (manifest.Platforms is null || !manifest.Platforms.TryGetValue(platform, out var file))
        {
            throw new PlatformNotSupportedException($"{profile.DisplayName} is not offered for this system.");
        }

        var versionFile = Path.Combine(folder, "version.txt");
        // A download is skipped only when the exe and version.txt both exist and the trimmed text
        // equals manifest.Version exactly, letter case included. A missing version.txt forces a
        // reinstall even when the exe is present.
        if (File.Exists(exe) && File.Exists(versionFile)
                             && (await File.ReadAllTextAsync(versionFile, _token)).Trim() == manifest.Version)
        {
            AppLog.Write($"{profile.DisplayName} {manifest.Version} is installed.");
            return true;
        }

        if (!await _ui.ShowYesNo(
                $"{profile.DisplayName} {manifest.Version} must be downloaded ({file.Size / 1048576.0:0.##} MB). Download it now?",
                "Download"))
        {
            AppLog.Write("The player declined the download.");
            return false;
        }

        // Creates an empty temporary file; the finally block deletes it whether the install
        // succeeds or throws.
        var zip = Path.GetTempFileName();
        try
        {
            AppLog.Write("Downloading " + file.Url);
            _ui.SetStatus("Downloading " + profile.DisplayName + "...");
            await DownloadAsync(http, file, zip);
            var length = new FileInfo(zip).Length;
            // Checked before hashing, so a short or oversized download fails without reading it
            // again.
            if (length != file.Size)
            {
                throw new InvalidDataException($"The download has {length} bytes instead of {file.Size}. Try again later.");
            }

            await using (var stream = File.OpenRead(zip))
            {
                var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, _token));
                // ToHexString gives upper-case digits, so the manifest's hash may use either case.
                if (!sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The download is damaged (its SHA-256 does not match). Try again later.");
                }
            }

            AppLog.Write("Installing into " + folder);
            _ui.SetStatus("Installing " + profile.DisplayName + "...");
            _ui.SetProgress(null);
            await Task.Run(() =>
            {
                // The old folder is removed only after both checks pass, so a rejected download
                // leaves the previous install intact. Removing it first also keeps stale files out
                // of the fresh copy.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, recursive: true);
                }

                ZipFile.ExtractToDirectory(zip, folder);
            }, _token);
            // Written last, so if extraction fails no matching version.txt exists and the next run
            // installs again.
            await File.WriteAllTextAsync(versionFile, manifest.Version, _token);
        }
        finally
        {
            File.Delete(zip);
        }

        return true;
    }

    private async Task DownloadAsync(HttpClient http, UnixManifestFile file, string target)
    {
        // ResponseHeadersRead streams the body instead of buffering it whole; a non-success status
        // throws.
        using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, _token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(_token);
        await using var output = File.Create(target);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        _ui.SetProgress(0);
        while ((read = await input.ReadAsync(buffer, _token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), _token);
            done += read;
            // A Size of zero skips progress, avoiding a division by zero. Otherwise 40960 of 81920
            // bytes reports 50.
            if (file.Size > 0)
            {
                _ui.SetProgress(100.0 * done / file.Size);
            }
        }
    }
}
