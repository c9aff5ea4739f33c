/*
 * Reports the state of the JSON client manifest feed as a ModernPatchFeedInfo. ReadAsync loads the
 * manifest through its own PatchManifestService and copies the fields it needs. A blank manifest
 * URL skips loading entirely. A load failure, other than a requested cancellation, becomes an info
 * carrying the error text instead of an exception.
 */
using System.Net;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>
/// The client manifest feed as PatchManifestService reads it, including its cached fallback; a
/// manifest the server answers 404 for is "not published".
/// </summary>
public sealed class ModernPatchFeedService
{
    private readonly PatchManifestService manifestService = new();

    public async Task<ModernPatchFeedInfo> ReadAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        // Without a manifest URL nothing is loaded and a default info is returned, so IsConfigured
        // is not set.
        if (string.IsNullOrWhiteSpace(settings.JsonManifestUrl))
            return new ModernPatchFeedInfo();
        try
        {
            // LoadAsync may return null. Each field then falls back: the URL to the settings
            // value, FileCount to 0, FormatLabel to "unknown".
            var manifest = await manifestService.LoadAsync(settings, cancellationToken);
            return new ModernPatchFeedInfo
            {
                IsConfigured = true,
                ManifestUrl = manifest?.ManifestUrl ?? settings.JsonManifestUrl,
                BaseContentUrl = string.IsNullOrWhiteSpace(manifest?.BaseContentUrl) ? null : manifest.BaseContentUrl,
                RemoteVersion = manifest?.Version,
                DisplayVersion = manifest?.DisplayVersion,
                FileCount = manifest?.Files.Count ?? 0,
                FormatLabel = manifest?.FormatLabel ?? "unknown",
                WarningMessage = manifest?.SourceWarning,
                IsUsingCachedMetadata = manifest?.IsFromCache == true
            };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Only an HttpRequestException whose status is 404 sets IsNotPublished. Any other
            // failure just carries its message.
            return new ModernPatchFeedInfo
            {
                IsConfigured = true,
                ManifestUrl = settings.JsonManifestUrl,
                ErrorMessage = ex.Message,
                IsNotPublished = ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
            };
        }
    }
}
