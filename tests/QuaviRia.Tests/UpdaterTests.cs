/*
 * Runs the built updater as a separate dotnet process against throwaway installs and feeds it zip
 * packages built on the fly. Each install holds a stub launcher script and a version.txt set to
 * 1.0.0. Results are read from the exit code, the captured stderr, the installed files and the
 * launcher.log that the restarted stub writes. Two tests call LauncherInstallTransaction and
 * LauncherFileRelease.ResolvePath directly instead.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using QuaviRia.Core.Services;
using Xunit;

namespace QuaviRia.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, used as an expected hash in the release manifests.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static string NewInstall()
    {
        var install = TestRoot.NewFolder();
        // The stub is installed under the name that the restart argument points at.
        File.Copy(Path.Combine(TestRoot.RepoRoot, "stubs", "fake-launcher.sh"), Path.Combine(install, "Respawn"));
        File.WriteAllText(Path.Combine(install, "version.txt"), "1.0.0");
        return install;
    }

    private static string NewPackage(params (string Name, string Text)[] entries)
    {
        var zip = Path.Combine(TestRoot.NewFolder(), "package.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // In Create mode a zip archive allows only one open entry stream at a time, so each
            // writer is disposed before the next entry is created.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
        return zip;
    }

    private static (int ExitCode, string Error) RunUpdater(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Respawn.Updater.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is drained, so neither redirected pipe can
        // fill up and stall the process.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Result);
    }

    private static (int ExitCode, string Error) Update(string install, string package) =>
        RunUpdater("--pid", "999999", "--package", package, "--target", install, "--restart", Path.Combine(install, "Respawn"), "--version", "1.1.0");

    /// <summary>
    /// A release manifest that lists only version.txt, with the given hash.
    /// </summary>
    private static string Release(string hash) => $$"""{"version":"1.1.0","files":[{"path":"version.txt","sha256":"{{hash}}"}]}""";

    private static string LauncherLog(string install)
    {
        var path = Path.Combine(install, "launcher.log");
        // Waits up to 40 × 100 ms (4 s) for the restarted launcher to write its log.
        for (var i = 0; i < 40 && !File.Exists(path); i++) Thread.Sleep(100);
        return File.ReadAllText(path);
    }

    [Fact]
    public void GoodPackageInstallsVerifiesAndRestartsTheLauncher()
    {
        var install = NewInstall();
        // The manifest hash is taken from "1.1.0", the exact text packaged as version.txt, so the
        // verification passes.
        var package = NewPackage(("version.txt", "1.1.0"), ("data/new.txt", "new"), (".respawn-release.json", Release(Sha256("1.1.0"))));

        var (exitCode, error) = Update(install, package);

        Assert.True(exitCode == 0, error);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(install, "version.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "data", "new.txt")));
        // recovered=0 together with the new version shows that the launcher was restarted after a
        // normal install.
        Assert.Contains("recovered=0 version=1.1.0", LauncherLog(install));
    }

    [Fact]
    public void WrongReleaseHashRollsBackAndRestartsRecovered()
    {
        var install = NewInstall();
        var package = NewPackage(("version.txt", "1.1.0"), ("data/new.txt", "new"), (".respawn-release.json", Release(new string('0', 64))));

        var (exitCode, _) = Update(install, package);

        // A failed update means exit code 1, the old version.txt back, the new data file removed,
        // and a restart with recovered=1 on 1.0.0.
        Assert.Equal(1, exitCode);
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(install, "version.txt")));
        Assert.False(File.Exists(Path.Combine(install, "data", "new.txt")));
        Assert.Contains("recovered=1 version=1.0.0", LauncherLog(install));
    }

    [Theory]
    [InlineData("../escape.txt", "ok.txt")]
    [InlineData("a.txt", "A.txt")]
    public void UnsafeOrDuplicateEntriesAreRefusedBeforeExtraction(string first, string second)
    {
        var install = NewInstall();
        var package = NewPackage((first, "x"), (second, "y"));

        var (exitCode, error) = Update(install, package);

        Assert.Equal(1, exitCode);
        Assert.Contains("InvalidDataException", error);
        // Neither entry may appear, inside the install or next to it, so the checks must run
        // before anything is extracted.
        Assert.False(File.Exists(Path.Combine(install, "a.txt")));
        Assert.False(File.Exists(Path.Combine(install, "ok.txt")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(install)!, "escape.txt")));
    }

    [Fact]
    public void MissingArgumentValueIsReported()
    {
        // --package is the last argument, with no value after it.
        var (exitCode, error) = RunUpdater("--pid", "1", "--package");

        Assert.Equal(1, exitCode);
        Assert.Equal("Missing value for argument --package.", error.Trim());
    }

    [Fact]
    public void TransactionRollbackRestoresReplacedFilesAndDeletesNewOnes()
    {
        var install = NewInstall();
        var staging = TestRoot.NewFolder();
        File.WriteAllText(Path.Combine(staging, "version.txt"), "2.0.0");
        File.WriteAllText(Path.Combine(staging, "added.txt"), "added");

        // Apply puts the staged files in place. Rollback must then restore the replaced
        // version.txt and delete added.txt, which had no earlier copy.
        var transaction = new LauncherInstallTransaction(install);
        transaction.Apply(staging);
        Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(install, "version.txt")));
        transaction.Rollback();

        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(install, "version.txt")));
        Assert.False(File.Exists(Path.Combine(install, "added.txt")));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("sub/../../outside.txt")]
    [InlineData("/etc/passwd")]
    public void ReleasePathsThatLeaveTheRootAreRefused(string relativePath)
    {
        // Parent steps, steps that climb out after entering a subfolder, and absolute paths must
        // all throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LauncherFileRelease.ResolvePath(TestRoot.Path, relativePath));
    }
}
