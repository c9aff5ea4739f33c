using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

public static class ClientManifestTrust
{
    /// <summary>
    /// Resolves the authoritative client version exposed by a verified manifest. A full snapshot
    /// can deliberately have no DisplayVersion; some metadata-only updates use Version instead.
    /// Never invent legacy constants here.
    /// </summary>
    public static string? GetVerifiedVersion(PatchManifestDocument manifest)
    {
        // DisplayVersion wins when present; otherwise Version is used. Returns null rather than an
        // empty or whitespace string.
        var version = string.IsNullOrWhiteSpace(manifest?.DisplayVersion)
            ? manifest?.Version
            : manifest.DisplayVersion;
        return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
    }

    public static bool HasSameTarget(PatchManifestDocument applied, PatchManifestDocument full)
    {
        var appliedVersion = GetVerifiedVersion(applied);
        var fullVersion = GetVerifiedVersion(full);
        // Both manifests must expose a verified version, and those versions must match ignoring
        // case.
        if (appliedVersion is null || fullVersion is null
            || !string.Equals(appliedVersion, fullVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The raw Version fields are then compared only when both are present, so a missing
        // Version on either side does not block a match.
        return string.IsNullOrWhiteSpace(applied.Version)
            || string.IsNullOrWhiteSpace(full.Version)
            || string.Equals(applied.Version.Trim(), full.Version.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
