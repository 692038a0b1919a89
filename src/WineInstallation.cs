/*
 * Describes how to invoke one Wine runner; only the file name must be set.
 */
using System.Collections.Generic;

namespace BriveLix;

internal sealed class WineInstallation
{
    public required string FileName { get; init; }
    public bool Flatpak { get; init; }
    public IReadOnlyList<string> LeadArguments { get; init; } = [];
    public string DisplayName { get; init; } = "Wine";
}
