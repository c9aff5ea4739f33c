/*
 * Tests the presence helper. One test runs the built helper next to a stub that prints each
 * presence update, with a sleeping process standing in for the launcher and a fake game client
 * that is started and then killed. The other tests call the helper's option parser, snapshot
 * service and role selection directly. Progress is read from stdout lines that WaitForLine scans,
 * and long-running processes are killed in finally blocks.
 */
extern alias presence;

using System.Diagnostics;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using Xunit;
using Program = presence::QuaviRia.Presence.Program;

namespace QuaviRia.Tests;

public class PresenceTests
{
    /// <summary>
    /// Runs the stub script to lay out a fake install with the given realm name and a fixed
    /// address. It returns the install's element folder, which holds the client and userdata.
    /// </summary>
    private static string FakeGame(string realm = "Realm 3 - East")
    {
        var root = TestRoot.NewFolder();
        Process.Start("bash", [Path.Combine(TestRoot.RepoRoot, "stubs", "make-fake-game.sh"), root, realm, "10.0.0.1:29000"])!.WaitForExit();
        return Path.Combine(root, "element");
    }

    private static Process Start(string file, string xdg, params string[] arguments)
    {
        // Runs a built DLL through dotnet with stdout redirected so that WaitForLine can read it.
        // The helper and the stub are given the same XDG_RUNTIME_DIR, so they share that runtime
        // folder.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, file), .. arguments]) { RedirectStandardOutput = true };
        start.Environment["XDG_RUNTIME_DIR"] = xdg;
        return Process.Start(start)!;
    }

    private static async Task WaitForLine(Process process, string text)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // All reads together are cancelled after 30 s. If the output ends before a match, the loop
        // exits and the test fails, naming the text it waited for.
        while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            if (line.Contains(text)) return;
        Assert.Fail("no line with " + text);
    }

    [Fact]
    public async Task HelperShowsIdleThenPlayingWithRealmAndStopsWithTheLauncher()
    {
        var game = FakeGame("Realm 7 - Test");
        var xdg = TestRoot.NewFolder();
        using var discord = Start("DiscordStub.dll", xdg);
        // A sleep process stands in as the launcher. Its pid goes to --parentPid, and killing it
        // must make the helper exit with code 0.
        using var launcher = Process.Start("sleep", "60");
        using var helper = Start("Respawn.Presence.dll", xdg, "--clientId", "123", "--gameRoot", game, "--intervalSeconds", "1", "--parentPid", launcher.Id.ToString());
        Process? client = null;
        try
        {
            await WaitForLine(discord, "details=\"Sitting idle in QuaviRia\"");
            client = Process.Start(Path.Combine(game, "elementclient"), "60");
            // The state line must carry the realm name that FakeGame wrote.
            await WaitForLine(discord, "details=\"Playing Jade Dynasty Classic\" state=\"Realm 7 - Test | Respawn\" start=20");
            client.Kill();
            await WaitForLine(discord, "details=\"Sitting idle in QuaviRia\"");
            launcher.Kill();
            Assert.True(helper.WaitForExit(15000));
            Assert.Equal(0, helper.ExitCode);
            Assert.Contains("Launcher process exited", helper.StandardOutput.ReadToEnd());
        }
        finally
        {
            // Kills everything again in case an assertion failed partway. client is still null if
            // the test stopped before starting it.
            client?.Kill();
            helper.Kill();
            launcher.Kill();
            discord.Kill();
        }
    }

    [Fact]
    public async Task OptionsTakeValuesAndFlagsKeepDefaultsForBadNumbersAndNeedAClientId()
    {
        // "--intervalSeconds 0" and "--parentPid x" are rejected values, "stray" has no option
        // name, and "--gameRoot" is followed directly by another option.
        var options = Program.PresenceOptions.Parse(["--clientId", "42", "--once", "--intervalSeconds", "0", "--parentPid", "x", "--process", "game.exe", "stray", "--gameRoot", "--locale", "en"]);

        // The expected tuple shows the outcome: Once is set, ParentProcessId stays 0, and gameRoot
        // without a value reads as "true".
        Assert.Equal(("42", true, 0, "game.exe", "true"), (options.ClientId, options.Once, options.ParentProcessId, options.ProcessName, options.GameRoot));
        // An interval of 0 keeps the 10-second default, while 3 is accepted.
        Assert.Equal(TimeSpan.FromSeconds(10), options.Interval);
        Assert.Equal(TimeSpan.FromSeconds(3), Program.PresenceOptions.Parse(["--intervalSeconds", "3"]).Interval);
        // Without --clientId, Main returns 2.
        Assert.Equal(2, await Program.Main(["--gameRoot", "x"]));
    }

    [Fact]
    public async Task SnapshotTakesTheGameProcessInTheInstallAndTheRealmFromCurrentServerIni()
    {
        var game = FakeGame();
        // A second install with no currentserver.ini and no client started from it, used to check
        // the fallback values.
        var other = FakeGame();
        File.Delete(Path.Combine(other, "userdata", "currentserver.ini"));
        static GameInstallInfo Install(string root) => new()
        {
            RootPath = root,
            ElementClientPath = Path.Combine(root, "elementclient.exe"),
            CurrentServerPath = Path.Combine(root, "userdata", "currentserver.ini")
        };
        using var client = Process.Start(Path.Combine(game, "elementclient"), "60");
        try
        {
            // The client runs from the first install. Asking with a name ending in .exe still
            // finds it there, while the second install reports no game even though the process
            // name matches.
            var running = await new PresenceSnapshotService().CaptureAsync(Install(game), "elementclient.exe");
            var elsewhere = await new PresenceSnapshotService().CaptureAsync(Install(other), "elementclient");

            Assert.Equal((true, client.Id, "Realm 3 - East", "10.0.0.1:29000"), (running.IsGameRunning, running.ProcessId!.Value, running.RealmName, running.Address));
            Assert.NotNull(running.StartedAt);
            // Without currentserver.ini the realm falls back to "Unknown Realm" and the address to
            // an empty string.
            Assert.Equal((false, null, null, "Unknown Realm", ""), (elsewhere.IsGameRunning, elsewhere.ProcessId, elsewhere.StartedAt, elsewhere.RealmName, elsewhere.Address));
        }
        finally
        {
            client.Kill();
        }
    }

    [Fact]
    public void CharacterShownIsLoggedInThenRecentInTheRealmOrTheNamedOneAccountWide()
    {
        // Aster and Cato are in realm 1 (last seen 5 minutes and 3 days ago), and Bram is in realm
        // 2 (2 minutes ago).
        var now = DateTimeOffset.UtcNow;
        var roles = new List<ClassicRoleSummary>
        {
            new() { Name = "Aster", LastRealm = 1, LastLoginAtUtc = now.AddMinutes(-5) },
            new() { Name = "Bram", LastRealm = 2, LastLoginAtUtc = now.AddMinutes(-2) },
            new() { Name = "Cato", LastRealm = 1, LastLoginAtUtc = now.AddDays(-3) }
        };

        // Realm 1 picks its most recent role, Aster. No realm picks the most recent role overall,
        // Bram. A name picks Cato despite the different letter case and a more recent role.
        Assert.Equal("Aster", Program.SelectActiveRole(roles, 1, null)?.Name);
        Assert.Equal("Bram", Program.SelectActiveRole(roles, null, null)?.Name);
        Assert.Equal("Cato", Program.SelectActiveRole(roles, 1, "cato")?.Name);
        // A logged-in role wins over all of these, even though Dara is in realm 2 and has no login
        // time.
        roles.Add(new() { Name = "Dara", LastRealm = 2, IsLogged = true });
        Assert.Equal("Dara", Program.SelectActiveRole(roles, 1, null)?.Name);
    }
}
