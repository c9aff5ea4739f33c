// Stand-in for the Discord desktop client's IPC socket ($XDG_RUNTIME_DIR/discord-ipc-0): answers the
// handshake with READY, prints each SET_ACTIVITY and answers every command with its nonce.
// `dotnet run --project stubs/DiscordStub [-- <socket path>]`. Not part of the launcher.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var socketPath = args.Length > 0
    ? args[0]
    : Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Path.GetTempPath(), "discord-ipc-0");
File.Delete(socketPath);
using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
listener.Bind(new UnixDomainSocketEndPoint(socketPath));
listener.Listen(8);
Console.WriteLine("discord-stub: listening on " + socketPath);
while (true)
{
    var connection = await listener.AcceptAsync();
    _ = Task.Run(() => ServeAsync(connection));
}

static async Task ServeAsync(Socket connection)
{
    using var stream = new NetworkStream(connection, ownsSocket: true);
    var header = new byte[8];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var opcode = BinaryPrimitives.ReadUInt32LittleEndian(header);
            var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4))];
            await stream.ReadExactlyAsync(body);
            var json = JsonNode.Parse(body);
            switch (opcode)
            {
                case 0:
                    Console.WriteLine($"discord-stub: handshake v{json?["v"]} client_id {json?["client_id"]}");
                    await SendAsync(stream, 1, new JsonObject
                    {
                        ["cmd"] = "DISPATCH",
                        ["evt"] = "READY",
                        ["nonce"] = null,
                        ["data"] = new JsonObject
                        {
                            ["v"] = 1,
                            ["config"] = new JsonObject { ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api", ["environment"] = "production" },
                            ["user"] = new JsonObject { ["id"] = "100000000000000001", ["username"] = "stub-user", ["discriminator"] = "0", ["avatar"] = null }
                        }
                    });
                    break;
                case 1:
                    var command = json?["cmd"]?.GetValue<string>();
                    var activity = json?["args"]?["activity"];
                    if (command == "SET_ACTIVITY")
                        Console.WriteLine("discord-stub: SET_ACTIVITY " + Describe(activity));
                    else
                        Console.WriteLine("discord-stub: " + command);
                    await SendAsync(stream, 1, new JsonObject
                    {
                        ["cmd"] = command,
                        ["evt"] = null,
                        ["nonce"] = json?["nonce"]?.DeepClone(),
                        ["data"] = (command == "SET_ACTIVITY" ? activity : json?["args"])?.DeepClone()
                    });
                    break;
                case 2:
                    Console.WriteLine("discord-stub: close");
                    return;
                case 3:
                    await SendAsync(stream, 4, json);
                    break;
            }
        }
    }
    catch (Exception e) when (e is EndOfStreamException or IOException)
    {
        Console.WriteLine("discord-stub: client disconnected");
    }
    catch (Exception e)
    {
        Console.WriteLine("discord-stub: error " + e.Message);
    }
}

static string Describe(JsonNode? activity)
{
    if (activity is null)
        return "(cleared)";

    var started = activity["timestamps"]?["start"]?.GetValue<long>();
    var buttons = activity["buttons"]?.AsArray().Select(button => $"{button?["label"]} -> {button?["url"]}") ?? [];
    return $"details=\"{activity["details"]}\" state=\"{activity["state"]}\" " +
           $"start={(started is null ? "-" : DateTimeOffset.FromUnixTimeMilliseconds(started.Value).ToString("O"))} " +
           $"large={activity["assets"]?["large_image"]}/\"{activity["assets"]?["large_text"]}\" " +
           $"small={activity["assets"]?["small_image"]}/\"{activity["assets"]?["small_text"]}\" " +
           $"buttons=[{string.Join("; ", buttons)}]";
}

// One frame per write, as the client reads one frame per read.
static async Task SendAsync(Stream stream, uint opcode, JsonNode? payload)
{
    var body = Encoding.UTF8.GetBytes(payload?.ToJsonString() ?? "{}");
    var frame = new byte[8 + body.Length];
    BinaryPrimitives.WriteUInt32LittleEndian(frame, opcode);
    BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)body.Length);
    body.CopyTo(frame, 8);
    await stream.WriteAsync(frame);
}
