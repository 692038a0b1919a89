/*
 * Data shapes for a manifest: a version string and per-platform file entries, each with a URL, a
 * SHA-256 hash and a size.
 */
namespace BriveLix;

internal sealed class UnixManifest
{
    public string Version { get; set; } = "";

    public Dictionary<string, UnixManifestFile>? Platforms { get; set; }
}

internal sealed class UnixManifestFile
{
    public string Url { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Size { get; set; }
}
