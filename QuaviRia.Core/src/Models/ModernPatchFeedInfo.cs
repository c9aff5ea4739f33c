/*
 * An immutable summary of a patch feed lookup: its URLs, remote and display versions, file count
 * and format, and any error or warning.
 */
namespace QuaviRia.Core.Models;

public sealed class ModernPatchFeedInfo
{
    public bool IsConfigured { get; init; }

    public string? ManifestUrl { get; init; }

    public string? BaseContentUrl { get; init; }

    public string? RemoteVersion { get; init; }

    public string? DisplayVersion { get; init; }

    public int FileCount { get; init; }

    public string FormatLabel { get; init; } = "unknown";

    public string? ErrorMessage { get; init; }

    public string? WarningMessage { get; init; }

    public bool IsUsingCachedMetadata { get; init; }

    public bool IsNotPublished { get; init; }

    /// <summary>
    /// The feed counts as reachable when there is no error. It also counts as reachable when an
    /// error exists but cached metadata is being used instead.
    /// </summary>
    public bool IsReachable =>
        string.IsNullOrWhiteSpace(ErrorMessage) || IsUsingCachedMetadata;
}
