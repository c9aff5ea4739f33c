using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaviRia.Core.Services;

/// <summary>
/// A one-use private rendezvous for handing the launcher's login to a game client it starts: the
/// client gets LaunchArgument on its command line, connects to the named pipe it names and reads
/// one line each for username, password and the force-login flag. GameLaunchService only passes it
/// on Windows, where the client's login module exists.
/// </summary>
public sealed partial class GameLoginHandoff : IDisposable
{
    private const string ArgumentPrefix = "login:";
    private readonly string pipeName = "respawn-login-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    private readonly NamedPipeServerStream pipe;
    private int attempted;

    /// <summary>Throws IOException when the pipe can't be created.</summary>
    public GameLoginHandoff()
    {
        pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    public string LaunchArgument => ArgumentPrefix + pipeName;

    public static bool IsLaunchArgument(string argument) => LaunchArgumentPattern().IsMatch(argument);

    /// <summary>The handoff is line-based, so neither value may be empty or hold control characters.</summary>
    public static bool ValidInputs(string username, string password) =>
        username.Length is > 0 and <= 64
        && password.Length is > 0 and <= 64
        && !username.Any(char.IsControl)
        && !password.Any(char.IsControl);

    /// <summary>
    /// Waits up to two minutes for the client to connect and then writes the login once. It ends
    /// at normal login when the client exits, the caller no longer wants the login, or the wait is
    /// canceled; a second call is never delivered.
    /// </summary>
    public async Task<GameLoginHandoffResult> DeliverAsync(
        Process process,
        string username,
        string password,
        Func<bool> stillWanted,
        CancellationToken cancellationToken,
        bool forceLogin)
    {
        if (Interlocked.Exchange(ref attempted, 1) != 0)
            return GameLoginHandoffResult.AlreadyAttempted;
        if (!ValidInputs(username, password))
            return GameLoginHandoffResult.NormalLogin;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            var connection = pipe.WaitForConnectionAsync(wait.Token);
            while (!connection.IsCompleted)
            {
                if (process.HasExited || !stillWanted())
                {
                    wait.Cancel();
                    break;
                }
                await Task.WhenAny(connection, Task.Delay(250, wait.Token));
            }
            await connection;
            if (process.HasExited || !stillWanted())
                return GameLoginHandoffResult.NormalLogin;
            var login = Encoding.UTF8.GetBytes($"{username}\n{password}\n{(forceLogin ? 1 : 0)}\n");
            await pipe.WriteAsync(login, wait.Token);
            await pipe.FlushAsync(wait.Token);
            Array.Clear(login);
            return GameLoginHandoffResult.Submitted;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            return GameLoginHandoffResult.NormalLogin;
        }
    }

    public void Dispose() => pipe.Dispose();

    [GeneratedRegex("^login:respawn-login-[0-9A-F]{32}$")]
    private static partial Regex LaunchArgumentPattern();
}
