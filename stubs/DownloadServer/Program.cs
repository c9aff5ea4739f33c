// Stand-in for the download server: `dotnet run --project stubs/DownloadServer -- <folder> [port]`.
using QuaviRia.Stubs;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: DownloadServer <folder> [port]");
    return 2;
}

using var server = new StaticFileServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"download-server: serving {Path.GetFullPath(args[0])} at {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
return 0;
