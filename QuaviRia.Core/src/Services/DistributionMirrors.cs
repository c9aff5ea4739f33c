using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using QuaviRia.Core.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonFormatting = Newtonsoft.Json.Formatting;

namespace QuaviRia.Core.Services;

/// <summary>
/// Launcher-wide registry of every distribution mirror the app may talk to: the built-in
/// endpoints, the ones the feed publishes, and the user's own. All HTTP callers share it, so a
/// download and the update check agree on which mirror is serving and which one just died.
///
/// Candidates are not listed blindly in registration order. A request may probe every known mirror
/// once (HEAD, small timeout), mirrors are ranked by priority and measured latency, and a mirror
/// that failed a download goes to the back until its cooldown passes.
/// </summary>
public static class DistributionMirrors
{
    /// <summary>
    /// This cap on registered mirrors also bounds how many HEAD requests one probe round sends.
    /// </summary>
    private const int MaxMirrors = 16;
    private const int DefaultPriority = 100;
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ProbeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FailureCooldown = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PointerLifetime = TimeSpan.FromMinutes(10);
    private static readonly object Sync = new();
    private static readonly List<Mirror> Mirrors = new();
    private static readonly Dictionary<string, Task> Probes = new(StringComparer.Ordinal);
    /// <summary>
    /// This client is kept separate for HEAD probes. Decompression is off because only status and
    /// timing matter, and pooled connections are recycled every five minutes.
    /// </summary>
    private static readonly HttpClient ProbeClient = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.None,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    {
        Timeout = ProbeTimeout
    };
    private static bool _loaded;
    private static DateTimeOffset _pointerReadAtUtc = DateTimeOffset.MinValue;

    public static string CachePath => Path.Combine(LauncherRuntimePaths.LocalAppRoot, "mirrors.json");

    /// <summary>
    /// A mirror's root — scheme, host and optional port, plus its path. Only HTTPS (or HTTP on
    /// loopback) is accepted. The root always ends with "/", so callers can append a relative path.
    /// </summary>
    public static string NormalizeRoot(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Plain HTTP is accepted only on loopback. Every other scheme is rejected.
        if (uri.Scheme != Uri.UriSchemeHttps
            && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
        {
            return null;
        }
        // Roots with credentials, a query or a fragment are rejected, because candidates are built
        // by appending a path to the root.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            return null;
        }
        if (RespawnBrand.IsLumenHost(uri.AbsoluteUri))
        {
            return null;
        }

        var root = uri.GetLeftPart(UriPartial.Path);
        return root.EndsWith('/') ? root : root + "/";
    }

    /// <summary>
    /// Seed the registry from the user's configured roots and make sure the built-in ones are
    /// present. Idempotent.
    /// </summary>
    public static void AddConfiguredRoots(IEnumerable<string> roots)
    {
        if (roots == null)
        {
            return;
        }

        lock (Sync)
        {
            EnsureLoaded();
            foreach (var root in roots)
            {
                AddLocked(root, null, "settings");
            }
        }
    }

    /// <summary>
    /// Absorb the mirror list a feed advertises:
    /// <code>{ "mirrors": [ { "url": "...", "name": "...", "priority": 50 }, "https://..." ],
    ///         "feeds": { "/runtime/linux/": [ { "url": "https://cn.example/", "priority": 10 } ] }}</code>
    /// <c>mirrors</c> are global origins. <c>feeds</c> lists, per path prefix, origins with a
    /// priority for that prefix. Returns how many new mirrors were added.
    /// </summary>
    public static int RegisterFromFeed(JToken? document)
    {
        if (document is not JObject feed)
        {
            return 0;
        }

        // A missing or non-array "mirrors" is treated as empty, so a feed carrying only "feeds" is
        // still absorbed.
        var advertised = feed["mirrors"] as JArray ?? new JArray();
        if (advertised.Count == 0 && feed["feeds"] is not JObject)
        {
            return 0;
        }

        var added = 0;
        lock (Sync)
        {
            EnsureLoaded();
            foreach (var entry in advertised.Take(MaxMirrors))
            {
                var (url, name, priority) = entry switch
                {
                    JValue { Type: JTokenType.String } value => (value.Value<string>(), null, (int?)null),
                    JObject obj => (
                        obj.Value<string>("url") ?? obj.Value<string>("baseUrl") ?? obj.Value<string>("root"),
                        obj.Value<string>("name") ?? obj.Value<string>("region"),
                        obj["priority"]?.Type == JTokenType.Integer
                            ? obj.Value<int>("priority")
                            : (int?)null),
                    _ => ((string?)null, (string?)null, (int?)null)
                };

                if (AddLocked(url!, name, "feed", priority))
                {
                    added++;
                }
            }

            if (feed["feeds"] is JObject feeds)
            {
                // Prefixes are capped at 32 and origins per prefix at MaxMirrors, which bounds the
                // work a single feed can cause.
                foreach (var candidate in feeds.Properties().Take(32))
                {
                    // Prefixes are stored without a leading slash and with a trailing one, to
                    // match the path below the root that GetCandidates passes to PriorityFor. For
                    // example, "/runtime/linux" becomes "runtime/linux/".
                    var prefix = candidate.Name.Trim().TrimStart('/');
                    if (prefix.Length == 0 || candidate.Value is not JArray origins)
                    {
                        continue;
                    }
                    if (!prefix.EndsWith('/'))
                    {
                        prefix += "/";
                    }

                    foreach (var origin in origins.OfType<JObject>().Take(MaxMirrors))
                    {
                        var url = origin.Value<string>("url") ?? origin.Value<string>("root");
                        // An origin listed under a prefix without an integer priority is skipped
                        // entirely, including registration.
                        if (origin["priority"]?.Type != JTokenType.Integer)
                        {
                            continue;
                        }
                        if (AddLocked(url!, origin.Value<string>("name"), "feed"))
                        {
                            added++;
                        }

                        var normalized = NormalizeRoot(url);
                        var mirror = Mirrors.FirstOrDefault(m => m.Root == normalized);
                        if (mirror != null)
                        {
                            // A per-prefix priority is clamped to 0..1000, the same range as
                            // global priorities.
                            mirror.PathPriorities[prefix] = Math.Clamp(origin.Value<int>("priority"), 0, 1000);
                        }
                    }
                }
            }

            // Persisted on every call, even when nothing was added, because names and priorities
            // of existing mirrors may have changed.
            PersistLocked();
        }
        return added;
    }

    /// <summary>
    /// Fetch the <c>mirrors/version.json</c> pointer under the root of <paramref name="anyUrlUnderRoot"/>
    /// and absorb the mirrors it lists. The pointer is read at most once per
    /// <see cref="PointerLifetime"/>.
    /// </summary>
    public static async Task RefreshPointerAsync(HttpClient client, string anyUrlUnderRoot,
        CancellationToken cancellationToken = default)
    {
        string root;
        lock (Sync)
        {
            EnsureLoaded();
            // The timestamp is claimed under the lock before fetching, so concurrent callers
            // within PointerLifetime return at once. A failed fetch is also not retried until the
            // lifetime passes.
            if (DateTimeOffset.UtcNow - _pointerReadAtUtc < PointerLifetime)
            {
                return;
            }
            _pointerReadAtUtc = DateTimeOffset.UtcNow;
            root = MatchRootLocked(anyUrlUnderRoot);
        }
        if (root == null)
        {
            return;
        }

        // The pointer itself is fetched through the ranked mirror list, so any mirror may serve
        // it.
        foreach (var pointerUrl in GetCandidates(root + "mirrors/version.json"))
        {
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each pointer attempt gets twice ProbeTimeout, which is 6 seconds.
                attempt.CancelAfter(ProbeTimeout + ProbeTimeout);
                using var response = await client.GetAsync(pointerUrl,
                        HttpCompletionOption.ResponseContentRead, attempt.Token)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }
                RegisterFromFeed(JToken.Parse(
                    await response.Content.ReadAsStringAsync(attempt.Token).ConfigureAwait(false)));
                // The first mirror that serves a parseable pointer ends the loop. A non-success
                // status or malformed JSON moves on to the next mirror.
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested
                && (IsTransportFailure(ex) || ex is JsonException))
            {
                // This root does not publish the pointer; try the next one or give up quietly.
            }
        }
    }

    /// <summary>
    /// Every URL worth trying for <paramref name="url"/>: the same path under each registered mirror,
    /// best mirrors first. URLs whose origin is not a registered mirror root are returned unchanged.
    /// </summary>
    public static IReadOnlyList<string> GetCandidates(string url)
    {
        lock (Sync)
        {
            EnsureLoaded();
            var root = MatchRootLocked(url);
            if (root == null)
            {
                // A URL outside every registered root is returned as the only candidate.
                return new[] { url };
            }

            // rest keeps the original URL's path below the root, so each candidate is that same
            // path under another root.
            var rest = url[root.Length..];
            return OrderedLocked(rest)
                .Select(m => m.Root + rest)
                .ToList();
        }
    }

    /// <summary>The registered mirror roots, best first (for diagnostics / UI).</summary>
    public static IReadOnlyList<string> KnownRoots
    {
        get
        {
            lock (Sync)
            {
                EnsureLoaded();
                return OrderedLocked().Select(m => m.Root).ToList();
            }
        }
    }

    /// <summary>
    /// Probe every known mirror on <paramref name="url"/> (cached per mirror for
    /// <see cref="ProbeLifetime"/>). Concurrent callers for the same path share one probe round.
    /// Best-effort: if nothing answers, ranking stays as it was.
    /// </summary>
    public static async Task EnsureProbedAsync(string url, CancellationToken cancellationToken = default)
    {
        Task run;
        lock (Sync)
        {
            EnsureLoaded();
            var root = MatchRootLocked(url);
            // With fewer than two mirrors there is nothing to rank, so no probe is sent.
            if (root == null || Mirrors.Count < 2)
            {
                return;
            }
            var now = DateTimeOffset.UtcNow;
            // No probe is made while every mirror was probed within ProbeLifetime. A mirror added
            // since the last round has ProbedAtUtc at its default, which triggers a new round.
            if (Mirrors.All(m => now - m.ProbedAtUtc < ProbeLifetime))
            {
                return;
            }

            var rest = url[root.Length..];
            // Probes are keyed by the path below the root, so concurrent callers for the same path
            // await one round. A completed entry is replaced rather than reused, so a later call
            // after ProbeLifetime starts a fresh round.
            if (!Probes.TryGetValue(rest, out run) || run.IsCompleted)
            {
                run = ProbeAllAsync(Mirrors.Select(m => (Mirror: m, Url: m.Root + rest)).ToList());
                Probes[rest] = run;
            }
        }

        try
        {
            // Waits at most one second longer than ProbeClient's own timeout. If the wait gives
            // up, the round keeps running and still records its results for later callers.
            await run.WaitAsync(ProbeTimeout + TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
    }

    private static async Task ProbeAllAsync(List<(Mirror Mirror, string Url)> targets)
    {
        var results = await Task.WhenAll(targets.Select(async target =>
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var response = await ProbeClient.SendAsync(
                        new HttpRequestMessage(HttpMethod.Head, target.Url), HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                watch.Stop();

                return (Target: target,
                    LatencyMs: response.IsSuccessStatusCode ? (double?)watch.Elapsed.TotalMilliseconds : null,
                    NotFound: response.StatusCode == HttpStatusCode.NotFound);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException
                or OperationCanceledException or IOException)
            {
                return (Target: target, LatencyMs: (double?)null, NotFound: false);
            }
        })).ConfigureAwait(false);

        // A round where every mirror answered 404 is treated as no information. Otherwise a
        // resource that no mirror publishes would mark every mirror as failed and push them all
        // behind the cooldown.
        if (results.Length != 0 && results.All(r => r.NotFound))
        {
            // Every mirror answered 404: the probe says nothing about any one of them, so ranking
            // stays as it was.
            LauncherDiagnosticsLog.AppendLauncherUpdate("DistributionMirrors",
                "Mirror probe: the resource is not published on any mirror; ranking unchanged.");
            return;
        }

        // Results are written back one mirror at a time under Sync, because the probe runs outside
        // the lock while other callers read and reorder Mirrors.
        foreach (var result in results)
        {
            var mirror = result.Target.Mirror;
            var latency = result.LatencyMs;
            lock (Sync)
            {
                mirror.ProbedAtUtc = DateTimeOffset.UtcNow;
                mirror.LatencyMs = latency;
                if (latency == null)
                {
                    // A failed or non-success probe also starts the failure cooldown, so that
                    // mirror sorts last until FailureCooldown passes.
                    mirror.FailedAtUtc = DateTimeOffset.UtcNow;
                }
            }
            LauncherDiagnosticsLog.AppendLauncherUpdate("DistributionMirrors",
                latency == null ? $"Mirror probe failed: {mirror.Root}"
                : $"Mirror probe {mirror.Root}: {latency:0} ms");
        }
    }

    public static void ReportSuccess(string candidateUrl)
    {
        lock (Sync)
        {
            var mirror = FindByUrlLocked(candidateUrl);
            if (mirror != null)
            {
                // A success clears the failure count and the cooldown at once, so the mirror
                // regains its rank.
                mirror.ConsecutiveFailures = 0;
                mirror.FailedAtUtc = null;
            }
        }
    }

    public static void ReportFailure(string candidateUrl, Exception? error = null)
    {
        Mirror? mirror;
        lock (Sync)
        {
            mirror = FindByUrlLocked(candidateUrl);
            if (mirror != null)
            {
                // The consecutive failure count is recorded but does not affect ranking. Only
                // FailedAtUtc does.
                mirror.ConsecutiveFailures++;
                mirror.FailedAtUtc = DateTimeOffset.UtcNow;
            }
        }

        if (mirror != null)
        {
            LauncherDiagnosticsLog.AppendLauncherUpdate("DistributionMirrors",
                $"Mirror {mirror.Root} failed ({error?.GetType().Name ?? "error"}: {error?.Message}); trying the next mirror.");
        }
    }

    /// <summary>
    /// Download a small text document from the best available mirror, falling back to the others on
    /// transport errors and HTTP errors. Mirrors that answered 404 are only reported as failed once
    /// another mirror served the document.
    /// </summary>
    public static async Task<string> GetStringAsync(HttpClient client, string url, TimeSpan perMirrorTimeout,
        CancellationToken cancellationToken = default)
    {
        await EnsureProbedAsync(url, cancellationToken).ConfigureAwait(false);

        Exception? last = null;
        var notFound = new List<string>();
        foreach (var candidate in GetCandidates(url))
        {
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attempt.CancelAfter(perMirrorTimeout);
                using var response = await client.GetAsync(candidate, HttpCompletionOption.ResponseContentRead, attempt.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var text = await response.Content.ReadAsStringAsync(attempt.Token).ConfigureAwait(false);
                ReportSuccess(candidate);
                // The 404 answers are charged to those mirrors only after another mirror served
                // the document. If no mirror has it, none of them is penalised for a missing
                // resource.
                foreach (var refused in notFound)
                {
                    // Another mirror had the document, so the ones that answered 404 were missing it.
                    ReportFailure(refused);
                }
                return text;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsTransportFailure(ex))
            {
                if (ex is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
                {
                    notFound.Add(candidate);
                }
                else
                {
                    ReportFailure(candidate, ex);
                }
                last = ex;
            }
        }

        // With an empty candidate list, last stays null and this message is thrown instead.
        throw last ?? new HttpRequestException("No mirror could serve " + url + ".");
    }

    /// <summary>Network-level failure that is worth retrying on another mirror.</summary>
    public static bool IsTransportFailure(Exception ex)
    {
        return ex is HttpRequestException or IOException or TaskCanceledException or TimeoutException
            or InvalidDataException;
    }

    private static Mirror? FindByUrlLocked(string url)
    {
        var root = MatchRootLocked(url);
        return root == null ? null : Mirrors.FirstOrDefault(m => m.Root == root);
    }

    /// <summary>
    /// The longest known root that <paramref name="url"/> starts with. Roots end with a slash, so
    /// "https://h.example/" never captures "https://h.example.evil.com".
    /// </summary>
    private static string? MatchRootLocked(string url)
    {
        string? best = null;
        foreach (var mirror in Mirrors)
        {
            // Matching ignores case, so a URL differing only in the case of its host still maps to
            // its mirror. The longest root wins when roots nest.
            if (url.StartsWith(mirror.Root, StringComparison.OrdinalIgnoreCase)
                && (best == null || mirror.Root.Length > best.Length))
            {
                best = mirror.Root;
            }
        }
        return best;
    }

    private static IEnumerable<Mirror> OrderedLocked(string rest = "")
    {
        var now = DateTimeOffset.UtcNow;
        // Ordering keys, in turn: a mirror that failed within FailureCooldown sorts after every
        // mirror that did not; then the lower priority for this path wins; then the lower measured
        // latency, with unprobed or failed probes last; then registration order keeps ties stable.
        return Mirrors
            .OrderBy(m => m.FailedAtUtc is { } t && now - t < FailureCooldown ? 1 : 0)
            .ThenBy(m => m.PriorityFor(rest))
            .ThenBy(m => m.LatencyMs ?? double.MaxValue)
            .ThenBy(m => m.Order);
    }

    private static bool AddLocked(string? value, string? name, string source, int? priority = null)
    {
        var root = NormalizeRoot(value);
        if (root == null)
        {
            return false;
        }

        // Duplicates are matched case-insensitively. Registering a duplicate only updates its name
        // or priority and never counts as added.
        var existing = Mirrors.FirstOrDefault(m => string.Equals(m.Root, root, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                existing.Name = name.Trim();
            }
            if (priority is { } given)
            {
                existing.Priority = Math.Clamp(given, 0, 1000);
            }
            return false;
        }

        // Once MaxMirrors (16) are registered, new roots are silently dropped. Entries already
        // present can still be updated.
        if (Mirrors.Count >= MaxMirrors)
        {
            return false;
        }
        Mirrors.Add(new Mirror
        {
            Root = root,
            Name = name?.Trim() ?? string.Empty,
            Source = source,
            Order = Mirrors.Count,
            Priority = priority is { } requested ? Math.Clamp(requested, 0, 1000) : DefaultPriority
        });
        return true;
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // Set before loading so that a failing or partial load is never retried. The flag is read
        // and written only under Sync.
        _loaded = true;

        // Built-in roots are added before the cache, so they always take the first Order slots and
        // count toward MaxMirrors first.
        foreach (var root in RespawnBrand.DefaultMirrorRoots)
        {
            AddLocked(root, null, "default");
        }

        try
        {
            if (!File.Exists(CachePath))
            {
                return;
            }
            var persisted = JsonConvert.DeserializeObject<List<PersistedMirror>>(File.ReadAllText(CachePath)) ?? new();
            foreach (var entry in persisted.Take(MaxMirrors))
            {
                // Persisted entries come back with source "feed", so they are written out again on
                // the next save.
                AddLocked(entry.Root, entry.Name, "feed", entry.Priority);
                if (entry.PathPriorities is { Count: > 0 })
                {
                    var mirror = Mirrors.FirstOrDefault(m => m.Root == NormalizeRoot(entry.Root));
                    if (mirror != null)
                    {
                        foreach (var (path, priority) in entry.PathPriorities.Take(32))
                        {
                            mirror.PathPriorities[path] = Math.Clamp(priority, 0, 1000);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt cache is not fatal; the built-in set still works.
        }
    }

    private static void PersistLocked()
    {
        try
        {
            // Only mirrors with something worth remembering are saved: feed mirrors, a non-default
            // priority, or path priorities. Plain built-in and settings entries are not written
            // out.
            var entries = Mirrors
                .Where(m => m.Source == "feed" || m.Priority != DefaultPriority || m.PathPriorities.Count > 0)
                .Select(m => new PersistedMirror
                {
                    Root = m.Root,
                    Name = m.Name,
                    Priority = m.Priority,
                    PathPriorities = m.PathPriorities.Count > 0 ? new Dictionary<string, int>(m.PathPriorities, StringComparer.Ordinal) : null,
                    LearnedAtUtc = DateTimeOffset.UtcNow
                })
                .ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // The file is written to a temporary path first and then moved over the cache, so a
            // crash during the write leaves the previous file intact.
            var temp = CachePath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(entries, JsonFormatting.Indented));
            File.Move(temp, CachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cache is best-effort.
        }
    }

    private sealed class Mirror
    {
        public required string Root { get; init; }
        public string Name { get; set; } = string.Empty;
        public string Source { get; set; } = "default";
        public int Order { get; set; }
        public int Priority { get; set; } = DefaultPriority;
        public Dictionary<string, int> PathPriorities { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Picks the priority of the longest PathPriorities key that prefixes rest, falling back to
        /// Priority. Example: keys "runtime/" = 40 and "runtime/linux/" = 10 give 10 for
        /// "runtime/linux/a.tar" and 40 for "runtime/win/a.zip".
        /// </summary>
        public int PriorityFor(string rest)
        {
            // Starts at -1 so that a zero-length key, if one is present, still matches every path.
            var best = -1;
            var value = Priority;
            foreach (var (path, configured) in PathPriorities)
            {
                if (rest.StartsWith(path, StringComparison.Ordinal) && path.Length > best)
                {
                    best = path.Length;
                    value = configured;
                }
            }
            return value;
        }
        public double? LatencyMs { get; set; }
        public DateTimeOffset ProbedAtUtc { get; set; }
        public DateTimeOffset? FailedAtUtc { get; set; }
        public int ConsecutiveFailures { get; set; }
    }

    private sealed class PersistedMirror
    {
        public string Root { get; set; } = string.Empty;
        public string? Name { get; set; }
        public int? Priority { get; set; }
        public Dictionary<string, int>? PathPriorities { get; set; }
        public DateTimeOffset LearnedAtUtc { get; set; }
    }
}
