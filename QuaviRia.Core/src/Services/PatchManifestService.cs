/*
 * Loads a patch manifest from a URL and parses it into a PatchManifestDocument. If the live fetch
 * or parse fails, it falls back to the last good payload cached on disk. On the live path the
 * payload is parsed before it is cached and before mirrors are registered from it, so JSON that
 * fails to parse never replaces the cache. Parsing accepts either a flat object mapping paths to
 * hash strings or a structured object with files, packs, per-file deltas and gzip variants.
 * Invalid pack, delta and gzip entries are dropped without failing the whole manifest.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace QuaviRia.Core.Services;

public sealed class PatchManifestService
{
    /// <summary>
    /// The shared client never times a request out itself; the time limit is passed on each call as
    /// MirrorAttemptTimeout.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = Timeout.InfiniteTimeSpan
    };
    private static readonly TimeSpan MirrorAttemptTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Returns null when no manifest URL is configured, so callers must read null as "no manifest",
    /// not as a failure.
    /// </summary>
    public async Task<PatchManifestDocument?> LoadAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(settings.JsonManifestUrl))
        {
            return null;
        }

        return await LoadAsync(settings.JsonManifestUrl, cancellationToken);
    }

    public async Task<PatchManifestDocument?> LoadAsync(string manifestUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return null;
        }

        var cachePath = LauncherRuntimePaths.GetPatchManifestCachePath(manifestUrl);

        try
        {
            await DistributionMirrors.RefreshPointerAsync(HttpClient, manifestUrl, cancellationToken);

            var payload = await DistributionMirrors.GetStringAsync(HttpClient, manifestUrl, MirrorAttemptTimeout, cancellationToken);
            var document = ParseContent(payload, manifestUrl);

            // Writing the cache only here means it always holds a payload that parsed
            // successfully.
            CachePayload(cachePath, payload);
            DistributionMirrors.RegisterFromFeed(JToken.Parse(payload));
            return document;
        }
        catch (Exception ex) when (TryReadCachedPayload(cachePath, out var cachedPayload))
        {
            var cachedDocument = ParseContent(cachedPayload!, manifestUrl);
            // Copies the cached parse and flags it with IsFromCache and a warning carrying the
            // live failure message.
            return new PatchManifestDocument
            {
                ManifestUrl = cachedDocument.ManifestUrl,
                BaseContentUrl = cachedDocument.BaseContentUrl,
                Version = cachedDocument.Version,
                FromVersion = cachedDocument.FromVersion,
                DisplayVersion = cachedDocument.DisplayVersion,
                FormatLabel = cachedDocument.FormatLabel,
                Files = cachedDocument.Files,
                Packs = cachedDocument.Packs,
                IsFromCache = true,
                SourceWarning = $"Using cached patch manifest because the live manifest could not be read: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Only a JSON object is accepted; an array or primitive throws, which in LoadAsync leads to
    /// the cache fallback.
    /// </summary>
    private static PatchManifestDocument ParseContent(string content, string manifestUrl)
    {
        var token = JToken.Parse(content);
        return token.Type switch
        {
            JTokenType.Object => ParseObject((JObject)token, manifestUrl),
            _ => throw new InvalidOperationException("Unsupported patch manifest JSON shape.")
        };
    }

    private static PatchManifestDocument ParseObject(JObject json, string manifestUrl)
    {
        if (LooksLikeSimpleDictionary(json))
        {
            var dictionaryFiles = json.Properties()
                .Select(property => new PatchManifestFile
                {
                    RelativePath = NormalizeRelativePath(property.Name),
                    ExpectedHash = property.Value.Value<string>() ?? string.Empty,
                    DownloadUrl = BuildDownloadUrl(DeriveBaseUrl(manifestUrl), property.Name),
                    Size = null
                })
                .ToList()
                .AsReadOnly();

            return new PatchManifestDocument
            {
                ManifestUrl = manifestUrl,
                BaseContentUrl = DeriveBaseUrl(manifestUrl),
                DisplayVersion = json.Value<string>("displayVersion"),
                FormatLabel = "simple sha dictionary",
                Files = dictionaryFiles
            };
        }

        // An explicit baseUrl in the manifest overrides the folder derived from the manifest URL.
        var baseUrl = json.Value<string>("baseUrl") ?? DeriveBaseUrl(manifestUrl);
        var files = json["files"] as JArray ?? new JArray();
        // Non-object entries are ignored, and entries whose path normalizes to blank are dropped.
        var parsedFiles = files.OfType<JObject>()
            .Select(file => ParseStructuredFile(file, baseUrl))
            .Where(file => !string.IsNullOrWhiteSpace(file.RelativePath))
            .ToList()
            .AsReadOnly();

        return new PatchManifestDocument
        {
            ManifestUrl = manifestUrl,
            BaseContentUrl = baseUrl,
            Version = json.Value<string>("version") ?? json.Value<string>("manifestVersion"),
            FromVersion = json.Value<string>("fromVersion"),
            DisplayVersion = json.Value<string>("displayVersion") ?? json.Value<string>("clientVersion") ?? json.Value<string>("revision"),
            FormatLabel = "structured manifest",
            Files = parsedFiles,
            Packs = ParsePacks(json["packs"])
        };
    }

    private static IReadOnlyList<PatchContentPack> ParsePacks(JToken? token)
    {
        // An array with more than 4096 packs is rejected outright rather than truncated.
        if (token is not JArray array || array.Count > 4096)
        {
            return [];
        }

        var result = new List<PatchContentPack>();
        foreach (var item in array.OfType<JObject>())
        {
            // A conversion error, such as a non-numeric size, skips only this pack.
            try
            {
                var url = item.Value<string>("url");
                var sha = item.Value<string>("sha256");
                // A missing size becomes 0 and is then rejected below, while a missing rawSize of
                // 0 is allowed.
                var size = item.Value<long?>("size") ?? 0;
                var rawSize = item.Value<long?>("rawSize") ?? 0;
                if (item["files"] is not JArray filesArray || filesArray.Count == 0 || filesArray.Count > 65536)
                {
                    continue;
                }

                // Non-string entries become null, so the pack is kept only if every listed entry
                // passes IsSha256.
                var paths = filesArray.Select(token => token.Type == JTokenType.String ? token.Value<string>() : null)
                    .ToList();
                if (!ByteDeltaCodec.IsSha256(sha) || size <= 0 || rawSize < 0 ||
                    paths.Any(path => !ByteDeltaCodec.IsSha256(path)) ||
                    !Uri.TryCreate(url, UriKind.Absolute, out var packUri) ||
                    packUri.Scheme != Uri.UriSchemeHttps && (packUri.Scheme != Uri.UriSchemeHttp || !packUri.IsLoopback))
                {
                    continue;
                }

                result.Add(new PatchContentPack
                {
                    Url = url!,
                    Sha256 = sha!.ToLowerInvariant(),
                    Size = size,
                    RawSize = rawSize,
                    Files = paths.Select(path => path!.ToLowerInvariant()).ToList()
                });
            }
            catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException or InvalidCastException)
            {
            }
        }
        return result;
    }

    private static PatchManifestFile ParseStructuredFile(JObject file, string baseUrl)
    {
        // The first present key among path, file and name supplies the path; if none is present
        // the entry is blank and filtered out by the caller.
        var rawPath = file.Value<string>("path")
                      ?? file.Value<string>("file")
                      ?? file.Value<string>("name")
                      ?? string.Empty;

        var explicitDownload = file.Value<string>("url");
        var normalizedPath = NormalizeRelativePath(rawPath);

        return new PatchManifestFile
        {
            RelativePath = normalizedPath,
            ExpectedHash = file.Value<string>("hash")
                           ?? file.Value<string>("sha256")
                           ?? file.Value<string>("checksum")
                           ?? string.Empty,
            DownloadUrl = !string.IsNullOrWhiteSpace(explicitDownload) ? explicitDownload! : BuildDownloadUrl(baseUrl, rawPath),
            Size = file.Value<long?>("size"),
            Deltas = ParseDeltas(file["deltas"]),
            Compressed = ParseCompressed(file["gzip"])
        };
    }

    /// <summary>
    /// Returns null, meaning no compressed variant, whenever the gzip object is missing or fails
    /// any check.
    /// </summary>
    private static PatchFileCompressed? ParseCompressed(JToken? token)
    {
        if (token is not JObject compressed)
        {
            return null;
        }

        try
        {
            var url = compressed.Value<string>("url");
            var sha = compressed.Value<string>("sha256");
            var size = compressed.Value<long?>("size") ?? 0;
            if (!ByteDeltaCodec.IsSha256(sha) || size <= 0 ||
                !Uri.TryCreate(url, UriKind.Absolute, out var absolute) ||
                absolute.Scheme != Uri.UriSchemeHttps && (absolute.Scheme != Uri.UriSchemeHttp || !absolute.IsLoopback))
            {
                return null;
            }

            return new PatchFileCompressed
            {
                Format = "gzip",
                Url = url!,
                Size = size,
                Sha256 = sha!.ToLowerInvariant()
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            return null;
        }
    }

    private static IReadOnlyList<PatchFileDelta> ParseDeltas(JToken? token)
    {
        // More than 8 deltas for one file rejects the whole list.
        if (token is not JArray array || array.Count > 8)
        {
            return [];
        }

        var result = new List<PatchFileDelta>();
        foreach (var item in array.OfType<JObject>())
        {
            try
            {
                var delta = item.ToObject<PatchFileDelta>();
                // Only the exact format string is accepted, with positive sizes, well-formed
                // hashes for both base and result, and the same URL rule as packs.
                if (delta?.Format != "lumen-copy-v1" ||
                    !ByteDeltaCodec.IsSha256(delta.BaseSha256) ||
                    !ByteDeltaCodec.IsSha256(delta.Sha256) ||
                    delta.BaseSize <= 0 ||
                    delta.Size <= 0 ||
                    !Uri.TryCreate(delta.Url, UriKind.Absolute, out var absolute) ||
                    absolute.Scheme != Uri.UriSchemeHttps && (absolute.Scheme != Uri.UriSchemeHttp || !absolute.IsLoopback))
                {
                    continue;
                }

                result.Add(delta);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// An empty object is not treated as flat, so it goes down the structured path and yields no
    /// files.
    /// </summary>
    private static bool LooksLikeSimpleDictionary(JObject json) =>
        json.Count > 0 && json.Properties().All(property => property.Value.Type == JTokenType.String);

    private static string DeriveBaseUrl(string manifestUrl) =>
        new Uri(new Uri(manifestUrl), "./").ToString();

    private static string BuildDownloadUrl(string baseUrl, string relativePath)
    {
        var encoded = EncodeRelativePath(relativePath);
        var baseUri = new Uri(AppendTrailingSlash(baseUrl));
        return new Uri(baseUri, encoded).ToString();
    }

    private static string AppendTrailingSlash(string value) =>
        value.EndsWith("/", StringComparison.Ordinal) ? value : $"{value}/";

    /// <summary>
    /// Converts backslashes and strips leading slashes, so "\data\a.pak" becomes "data/a.pak".
    /// </summary>
    private static string NormalizeRelativePath(string path) =>
        path.Replace('\\', '/').TrimStart('/');

    private static string EncodeRelativePath(string path)
    {
        var normalized = NormalizeRelativePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // An empty path yields an empty relative part, so the resulting URL is the base URL
            // itself.
            return string.Empty;
        }

        // Each segment is escaped on its own so separators survive: "my dir//a b.pak" becomes
        // "my%20dir/a%20b.pak", with the empty segment dropped.
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("/", segments.Select(Uri.EscapeDataString));
    }

    private static void CachePayload(string cachePath, string payload)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // Written as UTF-8 without a byte order mark; the directory is created first because it
        // may not exist yet.
        File.WriteAllText(cachePath, payload, new UTF8Encoding(false));
    }

    /// <summary>
    /// Any I/O failure counts as having no cache, and a blank file does too, so the fallback only
    /// triggers on content that can be parsed.
    /// </summary>
    private static bool TryReadCachedPayload(string cachePath, out string? payload)
    {
        payload = null;

        try
        {
            if (!File.Exists(cachePath))
            {
                return false;
            }

            payload = File.ReadAllText(cachePath);
            return !string.IsNullOrWhiteSpace(payload);
        }
        catch
        {
            payload = null;
            return false;
        }
    }
}
