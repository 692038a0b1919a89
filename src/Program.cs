/*
 * Entry point of the macOS and Linux launcher. It handles a built-in self-test or protocol
 * unregistration from command-line flags and refuses to run on Windows. Otherwise it starts the
 * local join listener and the macOS URL hook, then hands control to Avalonia. The self-test covers
 * launch-URL parsing, the local join endpoint and client profile selection, and reports the result
 * by exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace BriveLix;

internal static class Program
{
    internal const string LauncherVersion = "2.1.65";

    [STAThread]
    public static int Main(string[] args)
    {
        // The self-test check comes before the Windows check, so --self-test runs on every
        // platform.
        if (args.Any(a => a.Equals("--self-test", StringComparison.OrdinalIgnoreCase)))
            return SelfTest();

        if (OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(
                "TorreBex for Mac and Linux cannot start the game on Windows. " +
                "Use TorreBex.exe instead.");
            return 1;
        }

        if (args.Any(a => a.Equals("--unregister", StringComparison.OrdinalIgnoreCase)))
        {
            ProtocolRegistration.Unregister();
            Console.WriteLine("TorreBex no longer opens dalratra:// and bbclient:// links.");
            return 0;
        }

        try
        {
            // Arguments are joined with " || " so that separate arguments stay distinguishable in
            // the log.
            AppLog.Write("Arguments: " + (args.Length == 0 ? "(none)" : string.Join(" || ", args)));
            LocalJoinServer.Start();
            // URL events from Install go straight to the launch queue. This runs before the
            // Avalonia call below, which blocks until the desktop lifetime ends.
            MacOpenUrl.Install(LaunchRequests.Enqueue);
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Write("Launcher failed to start: " + ex);
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static int SelfTest()
    {
        var failures = new List<string>();
        // Records the name of each failing check, so every check runs and all failures are
        // reported together.
        void Check(bool ok, string name) { if (!ok) failures.Add(name); }

        // Query form: %20 in the ticket is unescaped, so "abc%20d" must read back as "abc d".
        var query = LaunchUrl.Parse(
            "dalratra://place=123&ticket=abc%20d&year=2016&jobId=zzz");
        Check(query.PlaceId == "123", "query place");
        Check(query.Ticket == "abc d", "query ticket unescape");
        Check(query.Year == "2016", "query year");
        Check(query.JobId == "zzz", "query job");

        // The plus form splits by position: 55 is the place, tok the ticket, 2018 the year and job
        // the job ID.
        var plus = LaunchUrl.Parse("bbclient://55+tok+2018+job");
        Check(plus.PlaceId == "55" && plus.Ticket == "tok"
              && plus.Year == "2018" && plus.JobId == "job", "plus form");

        var aliases = LaunchUrl.Parse("dalratra://placeid=9&ticket=t&guid=g");
        Check(aliases.PlaceId == "9" && aliases.Ticket == "t" && aliases.JobId == "g", "aliases");

        // An empty URL still yields an empty place and the default year 2020.
        var empty = LaunchUrl.Parse("");
        Check(empty.PlaceId == "" && empty.Year == "2020", "empty defaults to 2020");

        var quoted = LaunchUrl.Parse("\"dalratra://42+ticket\"");
        Check(quoted.PlaceId == "42" && quoted.Ticket == "ticket", "quoted url");

        // %2B decodes to a literal plus, so the ticket "abc%2Bdef" must become "abc+def" rather
        // than being split like the plus form.
        var joinShape = LaunchUrl.Parse(
            "dalratra://join?place=15&ticket=abc%2Bdef&year=2018&jobId=j");
        Check(joinShape.PlaceId == "15" && joinShape.Ticket == "abc+def"
              && joinShape.Year == "2018" && joinShape.JobId == "j", "website join url");

        LocalJoinServer.Start();
        // The pauses give the listener time to start and the posted link time to reach the queue
        // before Consume reads it.
        Thread.Sleep(400);
        using (var http = new HttpClient())
        {
            http.PostAsync("http://127.0.0.1:17341/join",
                    new StringContent("dalratra://join?place=7&ticket=tok&year=2020",
                        Encoding.UTF8, "text/plain"))
                .GetAwaiter().GetResult();
        }
        Thread.Sleep(200);
        var queued = LaunchRequests.Consume();
        Check(queued is not null
              && queued.Contains("place=7", StringComparison.Ordinal)
              && queued.Contains("ticket=tok", StringComparison.Ordinal), "local play link");

        // Asking for the dev client with year 2016 must still return the 2016 client with its play
        // flag set.
        var dev2016 = ClientCatalog.Select("2016", true);
        Check(dev2016.DisplayName == "Dalratra 2016 Client" && dev2016.PlayFlag,
            "2016 ignores dev client");
        Check(dev2016.AppSettings.Contains("http://www.playsite.example/", StringComparison.Ordinal),
            "2016 base url");

        var stable = ClientCatalog.Select("2020", false);
        Check(stable.ExeName == "DalratraPlayer.exe" && stable.AppSettings.Contains(
            "https://www.playsite.example/", StringComparison.Ordinal), "2020 profile");
        Check(ClientCatalog.Select("2020", true).ExeName == "DevDalratraPlayerBeta.exe", "dev profile");

        var profile2018 = ClientCatalog.Select("2018", false);
        Check(profile2018.ExeName == "DalratraPlayer2018.exe" && !profile2018.PlayFlag, "2018 profile");

        // Exits with 1 and the list of failed check names, or with 0 when every check passes.
        if (failures.Count > 0)
        {
            Console.Error.WriteLine("Self-test failed: " + string.Join(", ", failures));
            return 1;
        }

        Console.WriteLine("Self-test passed.");
        return 0;
    }
}

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A null Args is replaced with an empty array before the window is built.
            desktop.MainWindow = new LauncherWindow(desktop.Args ?? []);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
