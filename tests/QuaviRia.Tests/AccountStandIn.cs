using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using QuaviRia.Stubs;

namespace QuaviRia.Tests;

/// <summary>
/// Starts the account stand-in before any HttpClient exists (HttpClient.DefaultProxy is read once
/// per process) and sends every https call of the tests, and of the programs they start, through
/// its proxy, which tunnels only RespawnBrand's host: nothing resolves that host or leaves this
/// machine.
/// </summary>
internal static class AccountStandIn
{
    public static AccountServer Server { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = TestRoot.NewFolder();
        Server = new AccountServer(Path.Combine(AppContext.BaseDirectory, "users.json"), Path.Combine(folder, "ca.pem"));
        var bundle = Path.Combine(folder, "ca-bundle.pem");
        File.WriteAllText(bundle, File.ReadAllText("/etc/ssl/certs/ca-certificates.crt") + File.ReadAllText(Server.CaPemPath));
        // The lower-case name wins over HTTPS_PROXY when both are set.
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{Server.ProxyPort}");
        Environment.SetEnvironmentVariable("https_proxy", $"http://127.0.0.1:{Server.ProxyPort}");
        // OpenSSL reads SSL_CERT_FILE through the C library, which Environment does not update.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", bundle);
        setenv("SSL_CERT_FILE", bundle, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
