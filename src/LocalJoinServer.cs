/*
 * Runs a single HttpListener on the loopback prefix and feeds LaunchRequests. Start creates the
 * listener under a lock and hands it to a background Serve loop, which takes one request at a time
 * and passes it to Answer. Answer accepts only a POST to /join whose trimmed body contains one of
 * the two schemes, queues that body as is for LauncherSession, and replies 200 or 400 with no
 * body.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace BriveLix;

/// <summary>
/// The local Play endpoint: POST http://127.0.0.1:17341/join with a dalratra:// or bbclient:// link
/// in the body queues that link in LaunchRequests.
/// </summary>
internal static class LocalJoinServer
{
    private const string Prefix = "http://127.0.0.1:17341/";
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null when starting fails, so a later Start call tries again.
    /// </summary>
    private static HttpListener? _listener;

    /// <summary>A second call does nothing. A port that is already taken is logged, not thrown.</summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (_listener is not null)
            {
                return;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                AppLog.Write("The local Play endpoint could not start on " + Prefix + ": " + ex.Message);
                return;
            }

            _listener = listener;
            // Not awaited; errors inside the loop are logged by Serve rather than observed here.
            _ = Task.Run(() => Serve(listener));
        }
    }

    private static async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Throws once the listener is stopped or closed, which ends the loop.
                context = await listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            try
            {
                // A failing request is logged, and the loop goes on with the next one.
                Answer(context);
            }
            catch (Exception ex)
            {
                AppLog.Write("The local Play endpoint failed: " + ex.Message);
            }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var link = "";
        if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/join")
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            link = reader.ReadToEnd().Trim();
        }

        var accepted = link.Contains("dalratra://", StringComparison.OrdinalIgnoreCase)
                       || link.Contains("bbclient://", StringComparison.OrdinalIgnoreCase);
        if (accepted)
        {
            AppLog.Write("The local endpoint received a Play link.");
            LaunchRequests.Enqueue(link);
        }

        context.Response.StatusCode = accepted ? 200 : 400;
        context.Response.Close();
    }
}
