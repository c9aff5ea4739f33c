// Stand-in for the game's account server:
// `dotnet run --project stubs/AccountServer -- <users.json> [ca.pem] [proxy port]`.
using QuaviRia.Stubs;

if (args.Length < 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: AccountServer <users.json> [ca.pem] [proxy port]");
    return 2;
}

using var server = new AccountServer(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? int.Parse(args[2]) : 0);
Console.WriteLine($"account-server: CA written to {server.CaPemPath}");
Console.WriteLine($"account-server: HTTPS_PROXY=http://127.0.0.1:{server.ProxyPort}");
await Task.Delay(Timeout.Infinite);
return 0;
