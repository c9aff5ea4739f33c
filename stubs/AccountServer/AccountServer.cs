// Stand-in for the game's account server (RespawnBrand.BackendBaseUrl: login, account and news):
// checks users and serves news from a JSON file over TLS on 127.0.0.1, with a certificate for
// RespawnBrand's host issued by a CA it creates, behind an HTTP CONNECT proxy on 127.0.0.1 that
// tunnels only that host. Not part of the launcher.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.Stubs;

public sealed class AccountServer : IDisposable
{
    private static readonly string Host = new Uri(RespawnBrand.SiteRoot).Host;
    private static readonly string[] AccountFields = ["user", "stats", "roles", "account", "launcher"];
    private readonly JsonObject data;
    private readonly ConcurrentDictionary<string, JsonObject> tokens = new();
    private readonly X509Certificate2 certificate;
    private readonly TcpListener tls = new(IPAddress.Loopback, 0);
    private readonly TcpListener proxy;

    public AccountServer(string dataPath, string? caPemPath = null, int proxyPort = 0)
    {
        data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
        var now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest("CN=Respawn account stand-in CA", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(1));
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={Host}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var issued = request.Create(ca, now.AddDays(-1), now.AddDays(90), RandomNumberGenerator.GetBytes(8));
        certificate = issued.CopyWithPrivateKey(key);
        CaPemPath = Path.GetFullPath(caPemPath ?? Path.Combine(Path.GetTempPath(), $"account-stand-in-ca-{Environment.ProcessId}.pem"));
        File.WriteAllText(CaPemPath, ca.ExportCertificatePem() + "\n");
        proxy = new TcpListener(IPAddress.Loopback, proxyPort);
        tls.Start();
        proxy.Start();
        _ = AcceptLoopAsync(tls, ServeAsync);
        _ = AcceptLoopAsync(proxy, TunnelAsync);
    }

    public string CaPemPath { get; }

    public int ProxyPort => ((IPEndPoint)proxy.LocalEndpoint).Port;

    /// <summary>Connections made to the proxy, refused ones included.</summary>
    public int RequestCount;

    private static async Task AcceptLoopAsync(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await serve(client); }
                    catch (Exception ex) { Console.Error.WriteLine($"account-server: {ex.Message}"); }
                }
            });
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        Interlocked.Increment(ref RequestCount);
        var stream = client.GetStream();
        var head = await ReadHeadAsync(stream);
        var target = head[0].Split(' ');
        if (target[0] != "CONNECT" || !string.Equals(target[1], $"{Host}:443", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine($"account-server: refused proxy request {head[0]}");
            await stream.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }

        using var upstream = new TcpClient();
        await upstream.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)tls.LocalEndpoint).Port);
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        var server = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(server), server.CopyToAsync(stream));
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var stream = new SslStream(client.GetStream());
        await stream.AuthenticateAsServerAsync(certificate);
        var head = await ReadHeadAsync(stream);
        var headers = head.Skip(1).Select(line => line.Split(':', 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        await stream.ReadExactlyAsync(body);
        var request = head[0].Split(' ');
        int status;
        JsonObject reply;
        try
        {
            (status, reply) = Handle(request[0], request[1], headers.GetValueOrDefault("Authorization"), Encoding.UTF8.GetString(body));
        }
        catch (Exception ex)
        {
            (status, reply) = (400, Message(ex.Message));
        }

        Console.WriteLine($"account-server: {request[0]} {request[1]} -> {status}");
        var json = Encoding.UTF8.GetBytes(reply.ToJsonString());
        var reason = status switch { 200 => "OK", 401 => "Unauthorized", 404 => "Not Found", _ => "Bad Request" };
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\nContent-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(json);
    }

    private (int, JsonObject) Handle(string method, string target, string? authorization, string body)
    {
        var url = RespawnBrand.SiteRoot + target.Split('?')[0];
        if (method == "POST" && url == RespawnBrand.LauncherLoginUrl)
        {
            var login = JsonNode.Parse(body)!;
            var user = data["users"]!.AsArray().OfType<JsonObject>()
                .FirstOrDefault(entry => (string?)entry["username"] == (string?)login["username"]);
            if (user is null || (string?)user["password"] != (string?)login["password"])
            {
                return (401, Message("No active account found with the given credentials."));
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = user;
            var reply = AccountData(user);
            reply["access"] = token;
            return (200, reply);
        }

        if (method == "POST" && url == RespawnBrand.LauncherAccountUrl)
        {
            return authorization is not null && authorization.StartsWith("Bearer ") && tokens.TryGetValue(authorization[7..], out var user)
                ? (200, AccountData(user))
                : (401, Message("Given token not valid for any token type."));
        }

        if (method == "GET" && (url == RespawnBrand.LauncherNewsUrl || url == RespawnBrand.NewsApiUrl))
        {
            var limit = Regex.Match(target, @"[?&]limit=(\d+)");
            var news = data["news"]!.AsArray().Select(item => item!.DeepClone());
            return (200, new JsonObject { ["data"] = new JsonArray([.. limit.Success ? news.Take(int.Parse(limit.Groups[1].Value)) : news]) });
        }

        return (404, Message("Not found."));
    }

    private static JsonObject AccountData(JsonObject user) =>
        new(AccountFields.Select(field => KeyValuePair.Create(field, user[field]?.DeepClone())));

    private static JsonObject Message(string detail) => new() { ["detail"] = detail };

    /// <summary>Reads the request line and headers byte by byte, so nothing past them is consumed.</summary>
    private static async Task<string[]> ReadHeadAsync(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
        {
            await stream.ReadExactlyAsync(one);
            head.Add(one[0]);
        }

        return Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
    }

    public void Dispose()
    {
        proxy.Stop();
        tls.Stop();
        certificate.Dispose();
    }
}
