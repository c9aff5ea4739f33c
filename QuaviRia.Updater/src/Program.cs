/*
 * Runs as a separate process that installs a launcher update from a zip package and confirms the
 * new launcher starts before committing it. Main checks every archive entry, extracts to a fresh
 * temp staging folder, waits for the old launcher to exit and stops companion processes running
 * from the target folder. It then applies the files through a LauncherInstallTransaction and
 * restarts the launcher with a health file path and random token in its environment, polling until
 * that token appears. Commit happens only after that acknowledgement; any earlier failure after
 * the transaction exists kills the restarted launcher, rolls back and starts a recovery launcher.
 * The remaining helpers cover copy retries, process shutdown, Restart Manager lock-owner lookup,
 * argument parsing and logging.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

internal class Program
{
    /// <summary>
    /// Returns 0 only after the updated launcher acknowledges startup and the transaction
    /// completes; argument errors and every caught failure return 1.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Parse errors go to stderr only, before any logging or trace state is written.
        if (!TryParseArguments(args, out var options, out var parseError))
        {
            Console.Error.WriteLine(parseError);
            return 1;
        }

        // Declared outside the try so the catch block can see whether files were touched and
        // whether a new launcher was started.
        LauncherInstallTransaction? transaction = null;
        Process? restartedLauncher = null;
        try
        {
            LogUpdaterMessage(options, $"Updater starting for version {options.Version ?? "unknown"}.");
            WriteUpdateTrace(options, "updater-started");
            // A new GUID folder per run keeps staging from different runs apart.
            var stagingPath = Path.Combine(Path.GetTempPath(), "RespawnLauncherUpdater", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingPath);
            // Validation pass over all entries before anything is extracted, so a rejected archive
            // leaves the staging folder empty.
            using (var archive = ZipFile.OpenRead(options.PackagePath))
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long extracted = 0;
                foreach (var entry in archive.Entries)
                {
                    // Names ending in "/" are directory entries and carry no content.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    // Names are compared case-insensitively, so "a.dll" and "A.DLL" count as
                    // duplicates; Length is the uncompressed size, summed across entries and
                    // capped at 4,294,967,296 bytes (4 GiB).
                    if (!seen.Add(entry.FullName) || (extracted += entry.Length) > 4294967296)
                        throw new InvalidDataException("Duplicate or excessive update content.");
                    // Both manifest names are excluded from the ResolvePath call made for every
                    // other entry; the call's return value is discarded.
                    if (entry.FullName != ".respawn-release.json" && entry.FullName != ".lumen-release.json")
                        LauncherFileRelease.ResolvePath(stagingPath, entry.FullName);
                    // The high 16 bits of ExternalAttributes hold the Unix mode; file-type bits
                    // 0xA000 under mask 0xF000 mark a symbolic link.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                        throw new InvalidDataException("Update archive contains a link.");
                }
            }
            // The package is reopened for extraction after the validation pass has finished.
            ZipFile.ExtractToDirectory(options.PackagePath, stagingPath);
            var releasePath = Path.Combine(stagingPath, ".respawn-release.json");
            var legacyReleasePath = Path.Combine(stagingPath, ".lumen-release.json");
            // If both manifest names exist the current one wins and the legacy copy is deleted;
            // otherwise the legacy file is renamed, so later code reads a single name.
            if (File.Exists(legacyReleasePath))
            {
                if (File.Exists(releasePath)) File.Delete(legacyReleasePath);
                else File.Move(legacyReleasePath, releasePath);
            }
            // Without a manifest, release stays null and post-install verification is skipped; a
            // missing version is passed as an empty string.
            var release = File.Exists(releasePath)
                ? LauncherFileRelease.Parse(File.ReadAllText(releasePath), options.Version ?? "")
                : null;
            // Staging finishes while the old launcher may still be running, so extraction overlaps
            // its shutdown.
            LogUpdaterMessage(options, "Package staged before launcher exit wait.");

            // A TimeoutException here arrives at the catch while transaction is still null, so no
            // rollback or recovery launch happens.
            WaitForLauncherExit(options.LauncherProcessId, options);
            LogUpdaterMessage(options, "Launcher exit wait completed.");
            WriteUpdateTrace(options, "launcher-exit-wait-complete");

            // The updater's own executable path is passed so it is never stopped even if it runs
            // from inside the target folder.
            StopCompanionProcesses(options.TargetDirectory, Process.GetCurrentProcess().MainModule?.FileName, options);
            WriteUpdateTrace(options, "companion-processes-stopped");

            Directory.CreateDirectory(options.TargetDirectory);
            // From this assignment on, any exception reaches the rollback path in the catch block.
            transaction = new LauncherInstallTransaction(options.TargetDirectory);
            transaction.RecoverPending();
            transaction.Apply(stagingPath);
            if (release != null)
                await release.VerifyInstallationAsync(options.TargetDirectory).ConfigureAwait(false);
            WriteUpdateTrace(options, "files-verified");

            // A missing restart executable throws, which rolls the applied files back.
            var restartPath = ResolveRestartExecutable(options);
            if (!File.Exists(restartPath))
                throw new FileNotFoundException("Restart executable was not found after update apply.", restartPath);

            LogUpdaterMessage(options, $"Restarting launcher from {restartPath}");
            var healthRoot = Path.Combine(LauncherRuntimePaths.UpdatesRoot, "health");
            Directory.CreateDirectory(healthRoot);
            // 32 random bytes become a 64-character hex token; the poll below counts startup as
            // acknowledged only when the health file contains exactly this text.
            var healthToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var healthPath = Path.Combine(healthRoot, Guid.NewGuid().ToString("N") + ".ready");
            var restartInfo = new ProcessStartInfo
            {
                FileName = restartPath,
                WorkingDirectory = Path.GetDirectoryName(restartPath) ?? options.TargetDirectory,
                UseShellExecute = false
            };
            restartInfo.Environment["LUMEN_UPDATE_HEALTH_PATH"] = healthPath;
            restartInfo.Environment["LUMEN_UPDATE_HEALTH_TOKEN"] = healthToken;
            // Process.Start can return null; that case throws so the update is rolled back.
            restartedLauncher = Process.Start(restartInfo) ??
                               throw new IOException("Could not restart launcher.");
            WriteUpdateTrace(options, "launcher-health-pending");

            // Polls every 250 ms for up to 120 s (about 480 checks); if the new launcher exits
            // before writing the token, the loop throws rather than waiting out the timeout.
            var healthWatch = Stopwatch.StartNew();
            while (healthWatch.Elapsed < TimeSpan.FromSeconds(120))
            {
                if (File.Exists(healthPath) && File.ReadAllText(healthPath) == healthToken) break;
                if (restartedLauncher.HasExited)
                    throw new IOException("Updated launcher exited before first paint.");
                await Task.Delay(250).ConfigureAwait(false);
            }
            // The loop ends either by break or by timeout, so the token is checked again to tell
            // the two apart.
            if (!File.Exists(healthPath) || File.ReadAllText(healthPath) != healthToken)
                throw new TimeoutException("Updated launcher did not acknowledge startup.");
            // Commit happens only after acknowledgement; the health file is removed afterwards.
            transaction.Complete();
            File.Delete(healthPath);
            LogUpdaterMessage(options, $"Updated launcher acknowledged first paint; update committed.");
            WriteUpdateTrace(options, "launcher-startup-confirmed", completed: true);
            return 0;
        }
        catch (Exception ex)
        {
            if (transaction != null)
            {
                try
                {
                    // The restarted launcher and its child processes are killed, with up to 10 s
                    // to exit, before the files are rolled back underneath it.
                    if (restartedLauncher is { HasExited: false })
                    {
                        restartedLauncher.Kill(true);
                        restartedLauncher.WaitForExit(10000);
                    }
                    transaction.Rollback();
                    LogUpdaterMessage(options, "Previous launcher files restored; update not committed.");
                    // The recovery start is marked with LUMEN_UPDATE_RECOVERED=1. Its environment
                    // starts as a copy of the updater's, so the health variables are removed in
                    // case the updater inherited them.
                    var recoveryStartInfo = new ProcessStartInfo
                    {
                        FileName = ResolveRestartExecutable(options),
                        WorkingDirectory = options.TargetDirectory,
                        UseShellExecute = false,
                        Environment = { ["LUMEN_UPDATE_RECOVERED"] = "1" }
                    };
                    recoveryStartInfo.Environment.Remove("LUMEN_UPDATE_HEALTH_PATH");
                    recoveryStartInfo.Environment.Remove("LUMEN_UPDATE_HEALTH_TOKEN");
                    Process.Start(recoveryStartInfo);
                }
                catch (Exception recoveryEx)
                {
                    // Recovery failures are only logged; the original exception is still reported
                    // and the exit code stays 1.
                    LogUpdaterMessage(options, "Recovery still pending: " + recoveryEx.Message);
                }
            }
            LogUpdaterMessage(options, $"Updater failed: {ex}");
            WriteUpdateTrace(options, "updater-failed", completed: true, errorMessage: ex.ToString());
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>
    /// Waits up to 15 s, kills the launcher's process tree, then waits another 15 s before throwing
    /// TimeoutException. GetProcessById throws ArgumentException for a process id that is not
    /// running, and InvalidOperationException covers a process that is already gone; both are
    /// logged and treated as already exited.
    /// </summary>
    internal static void WaitForLauncherExit(int launcherProcessId, UpdaterOptions options)
    {
        try
        {
            using var process = Process.GetProcessById(launcherProcessId);
            LogUpdaterMessage(options, $"Waiting for launcher process {launcherProcessId} to exit.");
            if (process.WaitForExit(15000))
                return;
            LogUpdaterMessage(options, $"Launcher process {launcherProcessId} did not exit within 15 seconds. Terminating it.");
            KillProcessTree(process, options, "launcher");
            if (process.WaitForExit(15000))
                return;
            throw new TimeoutException($"Launcher process {launcherProcessId} did not exit after updater handoff.");
        }
        catch (ArgumentException)
        {
            LogUpdaterMessage(options, $"Launcher process {launcherProcessId} was already gone before wait.");
        }
        catch (InvalidOperationException)
        {
            LogUpdaterMessage(options, $"Launcher process {launcherProcessId} was already gone before wait.");
        }
    }

    internal static void StopCompanionProcesses(string targetDirectory, string? currentUpdaterPath, UpdaterOptions options)
    {
        // Exactly one trailing separator is kept so the prefix test matches only inside the
        // folder: target "C:\App" becomes "C:\App\", which does not match "C:\AppData\x.exe".
        var normalizedTargetRoot = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                                   Path.DirectorySeparatorChar;

        foreach (var processName in RespawnBrand.CompanionProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    // MainModule can throw for processes the updater cannot inspect; the outer
                    // catch logs that and moves on to the next process.
                    var mainModulePath = process.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(mainModulePath)) continue;
                    var fullPath = Path.GetFullPath(mainModulePath);
                    if (!fullPath.StartsWith(normalizedTargetRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrWhiteSpace(currentUpdaterPath) &&
                        string.Equals(fullPath, currentUpdaterPath, StringComparison.OrdinalIgnoreCase)) continue;

                    LogUpdaterMessage(options, $"Stopping companion process {process.ProcessName} ({process.Id}) at {fullPath}");
                    try
                    {
                        // Kill(true) ends the whole process tree; if that throws
                        // InvalidOperationException, a plain Kill of the single process is tried.
                        process.Kill(true);
                    }
                    catch (InvalidOperationException)
                    {
                        process.Kill();
                    }
                    // The wait is capped at 5 s, and its result is not checked.
                    process.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    LogUpdaterMessage(options, $"Failed to stop companion process {process.ProcessName} ({process.Id}): {ex.Message}");
                }
                finally
                {
                    // Each Process object from GetProcessesByName is disposed whether it was
                    // skipped, stopped or failed.
                    process.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Creates every source subdirectory first, so empty folders are also reproduced, and then
    /// copies each file through CopyFileWithRetry. A destination whose path string equals the
    /// updater's own path, ignoring case, is skipped.
    /// </summary>
    internal static void CopyDirectoryTree(string sourceDirectory, string targetDirectory, string? currentUpdaterPath, UpdaterOptions options)
    {
        Directory.CreateDirectory(targetDirectory);

        foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, directory);
            Directory.CreateDirectory(Path.Combine(targetDirectory, relativePath));
        }

        foreach (var sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDirectory, sourceFile);
            var destinationFile = Path.Combine(targetDirectory, relativePath);
            var destinationDirectory = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            if (!string.IsNullOrWhiteSpace(currentUpdaterPath) &&
                string.Equals(destinationFile, currentUpdaterPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            CopyFileWithRetry(sourceFile, destinationFile, currentUpdaterPath, options);
        }
    }

    /// <summary>
    /// Tries File.Copy up to 24 times. Only IOException and UnauthorizedAccessException are
    /// retried; any other exception leaves at once. Between attempts it logs, stops companion
    /// processes again, waits up to 500 ms for the file to be released and then sleeps for
    /// GetRetryDelay; after the last attempt there is no wait.
    /// </summary>
    internal static void CopyFileWithRetry(string sourcePath, string destinationPath, string? currentUpdaterPath, UpdaterOptions options)
    {
        const int maxAttempts = 24;

        Exception? lastException = null;
        string? lockers = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                File.Copy(sourcePath, destinationPath, overwrite: true);
                return;
            }
            catch (IOException ex)
            {
                lastException = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastException = ex;
            }

            if (attempt >= maxAttempts) break;
            LogCopyRetry(options, destinationPath, attempt, maxAttempts, lastException.Message);
            StopCompanionProcesses(options.TargetDirectory, currentUpdaterPath, options);
            WaitForFileRelease(destinationPath, TimeSpan.FromMilliseconds(500));
            Thread.Sleep(GetRetryDelay(attempt));
        }

        if (lastException == null)
            throw new IOException($"Updater could not copy {sourcePath} to {destinationPath} for an unknown reason.");

        // On final failure, the processes holding the file are added to the message when Restart
        // Manager names any; otherwise the last exception is rethrown with its original stack
        // trace.
        lockers = GetLockOwners(destinationPath);
        if (!string.IsNullOrWhiteSpace(lockers))
            throw new IOException($"{lastException.Message} Lock owners: {lockers}", lastException);

        ExceptionDispatchInfo.Capture(lastException).Throw();
    }

    /// <summary>
    /// Failures are logged and never thrown, so the caller's following WaitForExit decides the
    /// outcome.
    /// </summary>
    internal static void KillProcessTree(Process process, UpdaterOptions options, string label)
    {
        try
        {
            process.Kill(true);
            LogUpdaterMessage(options, $"Killed {label} process {process.ProcessName} ({process.Id}).");
        }
        catch (Exception ex)
        {
            LogUpdaterMessage(options, $"Failed to kill {label} process {process.ProcessName} ({process.Id}): {ex.Message}");
        }
    }

    /// <summary>
    /// Returns at once for an empty or missing path. Otherwise it tries every 100 ms to open the
    /// file for read/write with FileShare.None, which succeeds only when no other handle is open,
    /// and returns silently when the timeout passes either way.
    /// </summary>
    internal static void WaitForFileRelease(string? path, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// 250 + 150 × attempt, capped at 1500 ms: attempt 1 gives 400, attempt 8 gives 1450, and from
    /// attempt 9 on (1600) the result is 1500.
    /// </summary>
    internal static int GetRetryDelay(int attempt)
        => Math.Min(250 + attempt * 150, 1500);

    internal static void LogCopyRetry(UpdaterOptions options, string destinationPath, int attempt, int maxAttempts, string message)
    {
        // Only attempts 1, 4, 8, 12, 16 and 20 are logged, so Restart Manager is queried only on
        // those attempts.
        if (attempt == 1 || attempt % 4 == 0)
        {
            var lockers = GetLockOwners(destinationPath);
            LogUpdaterMessage(options, string.IsNullOrWhiteSpace(lockers)
                ? $"Retrying copy to {destinationPath} after lock/access failure (attempt {attempt}/{maxAttempts}): {message}"
                : $"Retrying copy to {destinationPath} after lock/access failure (attempt {attempt}/{maxAttempts}): {message}. Lock owners: {lockers}");
        }
    }

    /// <summary>
    /// Asks Windows Restart Manager which processes hold the file, returning entries such as "name
    /// pid=N" joined by ", " with case-insensitive duplicates removed. It returns null for a
    /// missing path, any nonzero status, no holders or any exception.
    /// </summary>
    internal static string? GetLockOwners(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            uint sessionHandle;
            // A "N"-format GUID is exactly 32 hex characters, so the slice keeps all of it as the
            // session key.
            var sessionKey = Guid.NewGuid().ToString("N")[..32];
            if (RestartManagerNative.StartSession(out sessionHandle, 0, sessionKey) != 0)
                return null;

            try
            {
                var resources = new[] { path };
                if (RestartManagerNative.RegisterResources(sessionHandle, (uint)resources.Length, resources, 0, Array.Empty<RestartManagerNative.UniqueProcess>(), 0, Array.Empty<string>()) != 0)
                    return null;

                uint processInfoNeeded = 0;
                uint processInfoCount = 0;
                uint rebootReasons = 0;
                // First call with a null array and a count of 0 only asks for the needed size;
                // Restart Manager answers ERROR_MORE_DATA when holders exist, and a status of 0
                // means none, which returns null.
                if (RestartManagerNative.GetList(sessionHandle, out processInfoNeeded, ref processInfoCount, null, ref rebootReasons) != RestartManagerNative.ErrorMoreData || processInfoNeeded == 0)
                    return null;

                var processInfo = new RestartManagerNative.ProcessInfo[(int)processInfoNeeded];
                // The second call gets an array of the reported size; if holders changed between
                // calls, a nonzero status returns null.
                processInfoCount = processInfoNeeded;
                if (RestartManagerNative.GetList(sessionHandle, out processInfoNeeded, ref processInfoCount, processInfo, ref rebootReasons) != 0 || processInfoCount == 0)
                    return null;

                return string.Join(", ", processInfo
                    .Take((int)processInfoCount)
                    .Select((process) => {
                        // Falls back to the service short name when the application name is empty,
                        // and omits the pid when it is 0.
                        var name = string.IsNullOrWhiteSpace(process.AppName) ? process.ServiceShortName : process.AppName;
                        var pid = process.Process.ProcessId > 0 ? $" pid={process.Process.ProcessId}" : string.Empty;
                        return (name + pid).Trim();
                    })
                    .Where((entry) => !string.IsNullOrWhiteSpace(entry))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }
            finally
            {
                // The session is ended on every path after it starts, including early returns.
                RestartManagerNative.EndSession(sessionHandle);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the given restart path when the file exists. Otherwise it keeps only the file name and
    /// looks for it in the target folder: "D:\old\Respawn.exe" with target "C:\App" becomes
    /// "C:\App\Respawn.exe". If no file name can be taken, the original string is returned
    /// unchanged.
    /// </summary>
    internal static string ResolveRestartExecutable(UpdaterOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.RestartExecutablePath) && File.Exists(options.RestartExecutablePath))
            return options.RestartExecutablePath;

        var requestedFileName = Path.GetFileName(options.RestartExecutablePath);
        if (string.IsNullOrWhiteSpace(requestedFileName))
            return options.RestartExecutablePath;

        return Path.Combine(options.TargetDirectory, requestedFileName);
    }

    /// <summary>
    /// Tokens not starting with "--" are skipped. Every "--" token, known or not, consumes the next
    /// token as its value, and repeated flags overwrite earlier ones. A flag in last position
    /// fails. Pid, package, target and restart are required, with pid above 0; version is optional;
    /// the package file must exist.
    /// </summary>
    internal static bool TryParseArguments(string[] arguments, out UpdaterOptions options, out string error)
    {
        options = new UpdaterOptions();
        error = string.Empty;

        for (var i = 0; i < arguments.Length; i++)
        {
            var arg = arguments[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal)) continue;
            if (i + 1 >= arguments.Length)
            {
                error = $"Missing value for argument {arg}.";
                return false;
            }

            var value = arguments[++i];
            switch (arg)
            {
                case "--pid":
                    if (!int.TryParse(value, out var pid))
                    {
                        error = "Updater could not parse launcher pid.";
                        return false;
                    }
                    options.LauncherProcessId = pid;
                    break;
                case "--package":
                    options.PackagePath = value;
                    break;
                case "--target":
                    options.TargetDirectory = value;
                    break;
                case "--restart":
                    options.RestartExecutablePath = value;
                    break;
                case "--version":
                    options.Version = value;
                    break;
            }
        }

        if (options.LauncherProcessId <= 0 ||
            string.IsNullOrWhiteSpace(options.PackagePath) ||
            string.IsNullOrWhiteSpace(options.TargetDirectory) ||
            string.IsNullOrWhiteSpace(options.RestartExecutablePath))
        {
            error = "Updater arguments were incomplete.";
            return false;
        }

        if (!File.Exists(options.PackagePath))
        {
            error = $"Update package was not found: {options.PackagePath}";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Appends to the shared diagnostics log and to Respawn.updater.log in the target folder, or in
    /// the updater's base folder when no target is set. Only errors from the local file write are
    /// swallowed.
    /// </summary>
    internal static void LogUpdaterMessage(UpdaterOptions options, string message)
    {
        LauncherDiagnosticsLog.AppendUpdater("Updater", message);
        try
        {
            var directory = !string.IsNullOrWhiteSpace(options.TargetDirectory)
                ? options.TargetDirectory
                : AppContext.BaseDirectory;
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "Respawn.updater.log");
            File.AppendAllText(path, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rewrites the stored update state on each call. CurrentVersion and StartedAtUtc carry over
    /// from the previous state, and CompletedAtUtc is set only when completed is true. ErrorMessage
    /// is replaced every time, so a call without one clears it.
    /// </summary>
    internal static void WriteUpdateTrace(UpdaterOptions options, string status, bool completed = false, string? errorMessage = null)
    {
        var existing = LauncherDiagnosticsLog.ReadUpdateState();
        LauncherDiagnosticsLog.WriteUpdateState(new LauncherUpdateTraceState
        {
            CurrentVersion = existing?.CurrentVersion ?? string.Empty,
            TargetVersion = options.Version ?? existing?.TargetVersion ?? string.Empty,
            Status = status,
            PackagePath = options.PackagePath,
            TargetDirectory = options.TargetDirectory,
            RestartExecutablePath = options.RestartExecutablePath,
            ErrorMessage = errorMessage,
            StartedAtUtc = existing?.StartedAtUtc ?? DateTimeOffset.UtcNow,
            CompletedAtUtc = completed ? DateTimeOffset.UtcNow : existing?.CompletedAtUtc,
        });
    }
}

/// <summary>
/// Filled by TryParseArguments; the default pid of 0 and empty paths fail its required-value check.
/// </summary>
internal sealed class UpdaterOptions
{
    public int LauncherProcessId { get; set; }
    public string PackagePath { get; set; } = string.Empty;
    public string TargetDirectory { get; set; } = string.Empty;
    public string RestartExecutablePath { get; set; } = string.Empty;
    public string? Version { get; set; }
}

/// <summary>
/// P/Invoke declarations for the Windows Restart Manager in rstrtmgr.dll, used only by
/// GetLockOwners.
/// </summary>
internal static class RestartManagerNative
{
    /// <summary>
    /// Win32 ERROR_MORE_DATA, returned by RmGetList when the supplied array is too small.
    /// </summary>
    public const int ErrorMoreData = 234;

    public enum AppType
    {
        UnknownApp = 0,
        MainWindow = 1,
        OtherWindow = 2,
        Service = 3,
        Explorer = 4,
        Console = 5,
        Critical = 1000
    }

    /// <summary>
    /// Mirrors RM_PROCESS_INFO. The names are inline fixed buffers of 256 and 64 UTF-16 characters,
    /// which is why the struct uses CharSet.Unicode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string? ServiceShortName;
        public AppType ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    /// <summary>
    /// Mirrors RM_UNIQUE_PROCESS. The start time, together with the pid, identifies a process even
    /// when a pid is reused.
    /// </summary>
    public struct UniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [DllImport("rstrtmgr.dll", EntryPoint = "RmStartSession", CharSet = CharSet.Unicode)]
    public static extern int StartSession(out uint sessionHandle, int sessionFlags, string sessionKey);

    [DllImport("rstrtmgr.dll", EntryPoint = "RmEndSession")]
    public static extern int EndSession(uint sessionHandle);

    [DllImport("rstrtmgr.dll", EntryPoint = "RmRegisterResources", CharSet = CharSet.Unicode)]
    public static extern int RegisterResources(
        uint sessionHandle,
        uint fileCount,
        string[] fileNames,
        uint applicationCount,
        UniqueProcess[] applications,
        uint serviceCount,
        string[] serviceNames);

    /// <summary>
    /// Passing a null array with a count of 0 queries only the required count; a non-null array is
    /// filled in and marshaled back to the caller.
    /// </summary>
    [DllImport("rstrtmgr.dll", EntryPoint = "RmGetList")]
    public static extern int GetList(
        uint sessionHandle,
        out uint processInfoNeeded,
        ref uint processInfoCount,
        [In, Out] ProcessInfo[]? processInfo,
        ref uint rebootReasons);
}
