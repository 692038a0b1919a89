using System.Collections.Concurrent;

namespace BriveLix;

/// <summary>Play links waiting for the session, oldest first; any thread may add or take.</summary>
internal static class LaunchRequests
{
    private static readonly ConcurrentQueue<string> Links = new();

    public static void Enqueue(string url) => Links.Enqueue(url);

    public static string? Consume() => Links.TryDequeue(out var url) ? url : null;
}
