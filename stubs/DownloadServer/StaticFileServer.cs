// Stand-in for the download server (client manifest and files, mirrors' version.json, launcher
// update manifest and package): serves one folder as static files over plain http on 127.0.0.1,
// with single Range requests. Not part of the launcher.
using System.Net;
using System.Net.Sockets;

namespace QuaviRia.Stubs;

public sealed class StaticFileServer : IDisposable
{
    private readonly string root;
    private readonly HttpListener listener = new();

    public StaticFileServer(string root, int port = 0)
    {
        this.root = Path.GetFullPath(root);
        Port = port > 0 ? port : FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>When set, Range headers are ignored and the whole file is sent (a server without range support).</summary>
    public bool IgnoreRanges { get; set; }

    public int RequestCount;

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        Interlocked.Increment(ref RequestCount);
        var response = context.Response;
        try
        {
            var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            var path = Path.GetFullPath(Path.Combine(root, relative));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }

            using var file = File.OpenRead(path);
            long start = 0, end = file.Length - 1;
            var range = context.Request.Headers["Range"];
            if (!IgnoreRanges && range is not null && range.StartsWith("bytes=") && !range.Contains(','))
            {
                var parts = range[6..].Split('-');
                if (parts[0].Length == 0)
                {
                    start = Math.Max(0, file.Length - long.Parse(parts[1]));
                }
                else
                {
                    start = long.Parse(parts[0]);
                    if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1]));
                }
                if (start >= file.Length || start > end)
                {
                    response.StatusCode = 416;
                    response.Headers["Content-Range"] = $"bytes */{file.Length}";
                    return;
                }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {start}-{end}/{file.Length}";
            }
            response.Headers["Accept-Ranges"] = IgnoreRanges ? "none" : "bytes";
            response.ContentLength64 = end - start + 1;
            if (context.Request.HttpMethod == "HEAD") return;
            file.Position = start;
            var buffer = new byte[81920];
            var left = end - start + 1;
            while (left > 0)
            {
                var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0) break;
                response.OutputStream.Write(buffer, 0, read);
                left -= read;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"download-server: {ex.Message}");
            try { response.StatusCode = 500; } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
