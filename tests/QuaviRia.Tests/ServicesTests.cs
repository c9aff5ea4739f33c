/*
 * Covers the launcher's self-update, the legacy install cleanup and the remote diagnostics queue.
 * The update tests serve a release zip and version.json from a local server and read and download
 * them with LauncherUpdateService. In the full case they hand the package to the real updater
 * through a child process that runs this assembly's Main, then poll the update state file until it
 * records completion. The cleanup tests build small fake installs and check which files survive,
 * and the diagnostics test checks that a report lands in the queue file and that flushing removes
 * it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using QuaviRia.Stubs;
using Xunit;

namespace QuaviRia.Tests;

public class ServicesTests
{
    /// <summary>
    /// The launcher's side of the hand-over, run as a short-lived child (`dotnet QuaviRia.Tests.dll
    /// root updater package restart target version`), because the updater kills the --pid process
    /// if it is still there after 15 s.
    /// </summary>
    public static void Main(string[] args)
    {
        // Points the child's launcher state at the folder the parent test polls. The arguments
        // that follow are the updater path, package, restart script, target folder and version, in
        // the order the test passes them.
        Environment.SetEnvironmentVariable("QUAVIRIA_TEST_ROOT", args[0]);
        new LauncherUpdateService().StartUpdater(args[1], args[2], args[3], args[4], args[5]);
    }

    private static readonly LauncherUpdateService Updates = new();

    /// <summary>Serves launcher.zip (launcher.sh that acknowledges the restart, version.txt) and version.json.</summary>
    private static StaticFileServer ServeRelease(string version)
    {
        var content = TestRoot.NewFolder();
        // The packaged launcher.sh writes the value of LUMEN_UPDATE_HEALTH_TOKEN into the file
        // named by LUMEN_UPDATE_HEALTH_PATH, and it is marked executable so the updater can run
        // it.
        File.WriteAllText(Path.Combine(content, "launcher.sh"), "#!/bin/sh\nprintf %s \"$LUMEN_UPDATE_HEALTH_TOKEN\" > \"$LUMEN_UPDATE_HEALTH_PATH\"\n");
        File.SetUnixFileMode(Path.Combine(content, "launcher.sh"), (UnixFileMode)0b111_101_101);
        File.WriteAllText(Path.Combine(content, "version.txt"), version);
        var served = TestRoot.NewFolder();
        ZipFile.CreateFromDirectory(content, Path.Combine(served, "launcher.zip"));
        // The package hash is the uppercase hex of the zip's SHA-256, written into version.json
        // next to the relative package_url.
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(served, "launcher.zip"))));
        File.WriteAllText(Path.Combine(served, "version.json"), $$"""{"version":"{{version}}","package_url":"launcher.zip","package_sha256":"{{sha}}"}""");
        return new StaticFileServer(served);
    }

    [Fact]
    public async Task SelfUpdate_FindsNewerVersion_DownloadsIt_AndUpdaterInstallsAndRestarts()
    {
        using var server = ServeRelease("999.0.0");
        var info = await Updates.ReadAsync(new LauncherSettings { LauncherUpdateManifestUrl = server.BaseUrl + "version.json" });
        Assert.True(info.HasUpdate);
        var package = await Updates.DownloadPackageAsync(info);

        var launcher = TestRoot.NewFolder();
        // The old launcher.sh exits with 1 and writes nothing, so a confirmed startup can only
        // come from the script in the new package.
        File.WriteAllText(Path.Combine(launcher, "launcher.sh"), "#!/bin/sh\nexit 1\n");
        // Links the built updater into the launcher folder under its branded name, where
        // ResolveUpdaterExecutablePath is expected to find it.
        File.CreateSymbolicLink(Path.Combine(launcher, RespawnBrand.UpdaterExecutableName), Path.Combine(AppContext.BaseDirectory, "Respawn.Updater"));
        var childRoot = TestRoot.NewFolder();
        // The child runs this assembly's Main and is waited for, and the updater it starts keeps
        // working after the child has exited.
        using (var child = Process.Start("dotnet", [typeof(ServicesTests).Assembly.Location, childRoot, Updates.ResolveUpdaterExecutablePath(launcher)!, package, Path.Combine(launcher, "launcher.sh"), launcher, "999.0.0"]))
            child.WaitForExit();

        var state = Path.Combine(childRoot, "launcher-update-state.json");
        // Polls every 250 ms, up to 240 times (60 s in all), until the state file records a
        // CompletedAtUtc value.
        for (var i = 0; i < 240 && !(File.Exists(state) && File.ReadAllText(state).Contains("\"CompletedAtUtc\": \"")); i++)
            await Task.Delay(250);
        Assert.Contains("launcher-startup-confirmed", File.ReadAllText(state));
        Assert.Equal("999.0.0", File.ReadAllText(Path.Combine(launcher, "version.txt")));
    }

    [Fact]
    public async Task UpdateCheck_ManifestWithNoNewerVersion_IsNoUpdate()
    {
        // When the release offers the running version itself, the manifest must be reachable but
        // offer no update.
        using var server = ServeRelease(Updates.GetCurrentVersion());
        var info = await Updates.ReadAsync(new LauncherSettings { LauncherUpdateManifestUrl = server.BaseUrl + "version.json" });
        Assert.True(info.IsReachable);
        Assert.False(info.HasUpdate);
    }

    [Fact]
    public async Task Download_PackageWithOtherHash_IsRefusedAndDeleted()
    {
        using var server = ServeRelease("998.0.0");
        var info = await Updates.ReadAsync(new LauncherSettings { LauncherUpdateManifestUrl = server.BaseUrl + "version.json" });
        await Assert.ThrowsAsync<InvalidDataException>(() => Updates.DownloadPackageAsync(new LauncherUpdateInfo { AvailableVersion = "998.0.0", PackageUrl = info.PackageUrl, PackageSha256 = new string('0', 64) }));
        // After the refusal, no downloaded or partial file for that version may remain in the
        // updates folder.
        Assert.Empty(Directory.GetFiles(LauncherRuntimePaths.UpdatesRoot, "launcher-998.0.0.zip*"));
    }

    private static string LegacyInstall(params string[] files)
    {
        var root = TestRoot.NewFolder();
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), file);
        }
        return root;
    }

    [Fact]
    public async Task LegacyCleanup_RemovesLegacyFilesAndLumenAssets_KeepsTheRest()
    {
        // Four of these files must go: the old app and updater executables, the Identity asset and
        // the immersive background. Respawn.exe and hall.png must stay.
        var root = LegacyInstall("QuaviRia.App.exe", ".support/QuaviRia.Updater.exe", "Assets/Identity/border.png", "Assets/Backgrounds/game-hall-immersive.png", "Respawn.exe", "Assets/Backgrounds/hall.png");
        await RespawnLegacyInstallCleanup.RunAsync(TimeSpan.FromSeconds(60), root);
        Assert.Equal(["Assets/Backgrounds/hall.png", "Respawn.exe"], Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).Order());
        // The Identity folder must be gone as well, not just emptied.
        Assert.False(Directory.Exists(Path.Combine(root, "Assets/Identity")));
    }

    [Fact]
    public async Task LegacyCleanup_PastItsTimeLimit_StopsWithoutThrowing()
    {
        var root = LegacyInstall("QuaviRia.App.exe");
        // A zero time limit must return without error before anything is deleted.
        await RespawnLegacyInstallCleanup.RunAsync(TimeSpan.Zero, root);
        Assert.True(File.Exists(Path.Combine(root, "QuaviRia.App.exe")));
    }

    [Fact]
    public async Task Diagnostics_ReportThatCannotBeSent_IsQueuedAndFlushedByNextAttempt()
    {
        var diagnostics = new LauncherRemoteDiagnosticsService();
        var settings = new LauncherSettings();
        // With default settings the report cannot be sent, so it must land in the queue file.
        await diagnostics.ReportAsync(settings, null, new LauncherDiagnosticContextSnapshot(), "launcher.session", "started", "info", "Session started.", new Dictionary<string, string?> { ["pid"] = "42" });
        Assert.Contains("launcher.session", File.ReadAllText(LauncherRuntimePaths.RemoteDiagnosticsQueuePath));
        // Flushing with a token must leave no queue file behind.
        await diagnostics.FlushQueuedReportsAsync(settings, "token");
        Assert.False(File.Exists(LauncherRuntimePaths.RemoteDiagnosticsQueuePath));
    }
}
