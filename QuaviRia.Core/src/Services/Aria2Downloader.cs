using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using QuaviRia.Core.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaviRia.Core.Services;

/// <summary>
/// Runs the bundled aria2 (<c>.support\aria2</c>) as a local download engine: segmented
/// connections and mirror racing for big game-file downloads. It is started once per launcher
/// session, bound to a random loopback port with a random RPC secret, and it exits with the
/// launcher process (<c>--stop-with-process</c>), so no other program can reach it and a crash
/// cannot leave an orphan behind.
/// 
/// It is strictly an optimization. Anything that makes it unusable — binary gone, hash drifted,
/// port taken, RPC silent — turns it off for the rest of the session and the caller falls back
/// to the built-in downloader.
/// </summary>
public static class Aria2Downloader
{
    /// <summary>Version we ship; the pinned hash below is the only contract that matters.</summary>
    public const string Version = "1.37.0";

    public static string ExecutablePath => Path.Combine(AppContext.BaseDirectory, ".support", "aria2", "aria2c.exe");

    /// <summary>SHA-256 of .support\aria2\aria2c.exe. A file that does not hash to this is never executed.</summary>
    public const string ExecutableSha256 = "be2099c214f63a3cb4954b09a0becd6e2e34660b886d4c898d260febfe9d70c2";

    /// <summary>Below this, per-mirror multi-source is pure overhead; the built-in downloader is better.</summary>
    public const long MinimumSize = 4L * 1024 * 1024;

    /// <summary>Per-mirror segmentation.</summary>
    public static int Connections { get; set; } = 4;

    public static bool IsDisabled => _disabled;

    private static void Log(string text)
    {
        LauncherDiagnosticsLog.AppendLauncherUpdate(nameof(Aria2Downloader), text);
    }

    private static readonly SemaphoreSlim StartLock = new(1, 1);
    /// <summary>
    /// Proxy use is off so loopback RPC traffic is never routed through a system proxy.
    /// </summary>
    private static readonly HttpClient Rpc = new(new SocketsHttpHandler
    {
        UseProxy = false,
        ConnectCallback = static (context, token) =>
        {
            // The handler ignores the URI host and always dials IPv4 loopback, so the RPC client
            // can only ever reach the local engine on the requested port.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                socket.Connect(IPAddress.Loopback, context.DnsEndPoint.Port);
                return new ValueTask<Stream>(new NetworkStream(socket, ownsSocket: true));
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    })
    {
        // Bounds each RPC call; the startup loop treats a timeout before cancellation as a slow
        // start rather than a failure.
        Timeout = TimeSpan.FromSeconds(120)
    };

    private static Process? _process;
    private static string _endpoint = "";
    private static string _secret = "";
    private static bool _disabled;
    private static long _rpcId;

    /// <summary>
    /// Starts the bundled engine on first use. False when there is nothing to use — the caller
    /// then downloads with the built-in engine, exactly as before this engine existed.
    /// </summary>
    private static async Task<bool> EnsureStartedAsync(CancellationToken token)
    {
        if (_disabled)
        {
            return false;
        }

        // Fast path without the lock; the same checks are repeated under StartLock so only one
        // caller ever spawns the process.
        if (_process is { HasExited: false })
        {
            return true;
        }

        await StartLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_disabled)
            {
                return false;
            }

            if (_process is { HasExited: false })
            {
                return true;
            }

            var executable = ExecutablePath;
            if (!File.Exists(executable))
            {
                // Disabling is permanent for the session: every later call returns false at once
                // without touching the disk again.
                _disabled = true;
                Log("aria2c.exe not found; using the built-in downloader.");
                return false;
            }

            string hash;
            await using (var stream = File.OpenRead(executable))
            {
                // Lowercased because Convert.ToHexString yields uppercase and the pinned constant
                // is lowercase; the comparison is ordinal.
                hash = Convert.ToHexString(
                    await SHA256.HashDataAsync(stream, token).ConfigureAwait(false)).ToLowerInvariant();
            }

            if (hash != ExecutableSha256)
            {
                _disabled = true;
                Log("aria2c.exe is not the pinned 1.37.0 build; using the built-in downloader.");
                return false;
            }

            // Port 0 asks the OS for a free port; the listener is released before aria2 binds it,
            // so another process can take it in between, which surfaces as a failed start and
            // disables the engine.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // 24 random bytes give a 48-character hex secret, required as the first parameter of
            // every RPC call.
            _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            _endpoint = $"http://127.0.0.1:{port}/jsonrpc";

            var arguments = new[]
            {
                "--enable-rpc=true",
                "--rpc-listen-all=false",
                $"--rpc-listen-port={port}",
                $"--rpc-secret={_secret}",
                $"--stop-with-process={Environment.ProcessId}",
                "--daemon=false",
                "--quiet=true",
                "--enable-color=false",
                "--max-concurrent-downloads=16",
                "--auto-file-renaming=false",
                "--allow-overwrite=true",
                "--file-allocation=none",
                "--continue=true",
                "--min-split-size=1M",
                $"--split={Connections}",
                $"--max-connection-per-server={Connections}",
                "--max-tries=5",
                "--retry-wait=2",
                "--connect-timeout=15",
                "--timeout=45",
                "--lowest-speed-limit=0",
                "--uri-selector=inorder",
                "--disk-cache=16M",
                "--summary-interval=0",
                "--console-log-level=error",
                "--http-accept-gzip=false",
                "--user-agent=RespawnLauncher",
                "--no-conf=true",
                "--save-session-interval=0"
            };

            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(executable)!
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            _process = Process.Start(startInfo)
                       ?? throw new IOException("aria2c did not start.");

            // Registered only after a successful Process.Start, which happens at most once per
            // session because failures disable the engine.
            AppDomain.CurrentDomain.ProcessExit += static (_, _) => Stop();

            // Polls up to 40 times with 125 ms delays, about 5 seconds plus call time, before
            // giving up on the RPC port.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    await Task.Delay(125, token).ConfigureAwait(false);
                    if (_process.HasExited)
                    {
                        // IOException here falls through to the outer catch, which disables the
                        // engine and stops the process.
                        throw new IOException($"aria2c exited with code {_process.ExitCode}.");
                    }

                    var version = await CallAsync("aria2.getVersion", new JArray(), token)
                        .ConfigureAwait(false);
                    Log($"aria2c {version["version"]} started on 127.0.0.1:{port} (split {Connections}).");
                    return true;
                }
                catch (HttpRequestException)
                {
                }
                catch (TaskCanceledException) when (!token.IsCancellationRequested)
                {
                    // An RPC attempt that timed out before the deadline is just a slow start.
                }
            }

            throw new IOException("aria2c did not answer on its RPC port.");
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or InvalidOperationException)
        {
            _disabled = true;
            Log($"aria2c unavailable ({exception.GetType().Name}: {exception.Message}); using the built-in downloader.");
            Stop();
            return false;
        }
        finally
        {
            StartLock.Release();
        }
    }

    public static void Stop()
    {
        try
        {
            var process = _process;
            if (process is { HasExited: false })
            {
                process.Kill();
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    private static async Task<JToken> CallAsync(string method, JArray parameters, CancellationToken token)
    {
        // Mutates the caller's array; each call must pass a fresh JArray.
        parameters.Insert(0, "token:" + _secret);
        var body = new JObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = Interlocked.Increment(ref _rpcId).ToString(),
            ["method"] = method,
            ["params"] = parameters
        };

        using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        using var response = await Rpc.PostAsync(_endpoint, content, token).ConfigureAwait(false);
        var payload = JObject.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        // An RPC error object becomes an IOException so callers handle it like any other engine
        // failure.
        if (payload["error"] is JObject error)
        {
            throw new IOException($"aria2 {method}: {error.Value<string>("message")}");
        }

        // A missing result is returned as a JSON null rather than null, so callers can cast
        // without a null check.
        return payload["result"] ?? JValue.CreateNull();
    }

    /// <summary>
    /// Downloads <paramref name="destination" /> from several mirrors at once into
    /// <c>destination + ".tmp"</c>. aria2 resumes from its own <c>.aria2</c> control file, so a
    /// retry re-submits the same uris rather than re-fetching what it already has.
    /// </summary>
    public static async Task<bool> TryDownloadAsync(
        IReadOnlyList<string> uris,
        string destination,
        long size,
        CancellationToken token,
        Action<long> received)
    {
        // No mirrors or a file under 4 MiB means the built-in downloader handles it.
        if (uris.Count == 0 || size < MinimumSize)
        {
            return false;
        }

        if (!await EnsureStartedAsync(token).ConfigureAwait(false))
        {
            return false;
        }

        string? gid = null;
        try
        {
            var options = new JObject
            {
                ["dir"] = Path.GetDirectoryName(destination)!,
                ["out"] = Path.GetFileName(destination) + ".tmp",
                ["allow-overwrite"] = "true",
            };

            var submitted = await CallAsync("aria2.addUri",
                    new JArray { new JArray(uris), options }, token)
                .ConfigureAwait(false);
            // The addUri result is the download's gid; an empty or null value means nothing was
            // queued.
            gid = (string?)submitted;
            if (string.IsNullOrEmpty(gid))
            {
                throw new IOException($"aria2 accepted no download (returned {submitted}).");
            }

            while (true)
            {
                // Progress is polled every 250 ms rather than pushed by aria2.
                await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
                var status = await CallAsync("aria2.tellStatus", new JArray
                {
                    gid,
                    new JArray { "status", "completedLength", "errorMessage", "errorCode", "files" }
                }, token).ConfigureAwait(false);

                // Only positive lengths are reported, so an initial zero never resets the caller's
                // progress.
                if (status.Value<long?>("completedLength") is > 0 and var completed)
                {
                    received(completed);
                }

                // Other statuses such as active, waiting or paused keep the loop polling.
                switch (status.Value<string?>("status"))
                {
                    case "complete":
                        return true;
                    case "error":
                        throw new IOException($"aria2 failed: {status.Value<string>("errorMessage")} (code {status.Value<string>("errorCode")}).");
                    case "removed":
                        // A download removed outside this method counts as cancellation, not an
                        // engine failure; it is not caught below and reaches the caller.
                        throw new OperationCanceledException(token);
                }
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException or JsonException)
        {
            // aria2 is an optimization, not a single point of failure: whatever went wrong
            // — gone, silent, or erroring — drops the file back to the built-in downloader,
            // which then re-downloads it and raises real failures against the real URL.
            Log($"aria2 gave up after {exception.GetType().Name}: {exception.Message}; handing the file to the built-in downloader.");
            // Removal is attempted only after addUri returned a gid, and uses no token so it still
            // runs after cancellation.
            if (gid is not null)
            {
                await TryCallAsync("aria2.remove", gid).ConfigureAwait(false);
            }
            return false;
        }
    }

    /// <summary>aria2 keeps its half-finished state beside the file; erase both so a bad first attempt cannot poison a retry.</summary>
    public static void DeletePartial(string destination)
    {
        foreach (var path in new[] { destination + ".tmp", destination + ".tmp.aria2" })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Failures are swallowed so cleanup never masks the original fallback.
    /// </summary>
    private static async Task TryCallAsync(string method, string gid)
    {
        try
        {
            await CallAsync(method, new JArray { gid }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException or JsonException)
        {
            // Best-effort removal of a download we are about to discard.
        }
    }
}
