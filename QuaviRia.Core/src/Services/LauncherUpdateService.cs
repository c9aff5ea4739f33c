using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

/// <summary>
/// Reads the launcher update manifest, downloads and checks the package, and hands it to the
/// updater, which replaces the launcher once this process has exited.
/// </summary>
public sealed class LauncherUpdateService
{
    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// The updater is looked for in the support folders first, then beside the launcher.
    /// </summary>
    public string? ResolveUpdaterExecutablePath(string? baseDirectory = null)
    {
        var root = baseDirectory ?? AppContext.BaseDirectory;
        return new[]
        {
            Path.Combine(root, ".support", RespawnBrand.UpdaterExecutableName),
            Path.Combine(root, "support", RespawnBrand.UpdaterExecutableName),
            Path.Combine(root, RespawnBrand.UpdaterExecutableName)
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>A debug build of the launcher is a source run, which never updates itself.</summary>
    public bool IsDevelopmentRuntime() =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<DebuggableAttribute>()?.IsJITOptimizerDisabled == true;

    public string GetCurrentVersion() =>
        (Assembly.GetEntryAssembly() ?? typeof(LauncherUpdateService).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// A blank manifest URL is "not configured"; a manifest that can't be read or parsed is
    /// "unreachable" with its error. Only a version above the running one is an update.
    /// </summary>
    public async Task<LauncherUpdateInfo> ReadAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        var currentVersion = GetCurrentVersion();
        var manifestUrl = settings.LauncherUpdateManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
            return new LauncherUpdateInfo { CurrentVersion = currentVersion };
        try
        {
            var manifest = JsonConvert.DeserializeObject<LauncherUpdateManifest>(await HttpClient.GetStringAsync(manifestUrl, cancellationToken))
                           ?? throw new InvalidDataException("Launcher update manifest is empty.");
            return new LauncherUpdateInfo
            {
                CurrentVersion = currentVersion,
                IsConfigured = true,
                IsReachable = true,
                AvailableVersion = manifest.Version,
                Channel = manifest.Channel,
                // A relative package URL is taken from the manifest's own location.
                PackageUrl = new Uri(new Uri(manifestUrl), manifest.PackageUrl).AbsoluteUri,
                PackageSha256 = manifest.PackageSha256,
                FilesManifestUrl = manifest.FilesManifestUrl,
                FilesManifestSha256 = manifest.FilesManifestSha256,
                ReleaseNotes = manifest.ReleaseNotes,
                PublishedAt = manifest.PublishedAt,
                HasUpdate = Version.TryParse(manifest.Version, out var available)
                            && Version.TryParse(currentVersion, out var current)
                            && available > current
            };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            LauncherDiagnosticsLog.AppendLauncherUpdate("UpdateService", $"Reading {manifestUrl} failed: {ex.Message}");
            return new LauncherUpdateInfo { CurrentVersion = currentVersion, IsConfigured = true, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Downloads into a ".partial" file that a later call resumes with a range request, then
    /// checks its SHA-256; a package whose hash differs is deleted and refused. With
    /// manageRetryHistory the partial file is dropped on cancel; without it the caller keeps it for
    /// the next attempt.
    /// </summary>
    public async Task<string> DownloadPackageAsync(
        LauncherUpdateInfo info,
        IProgress<LauncherDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool manageRetryHistory = true)
    {
        if (string.IsNullOrWhiteSpace(info.PackageUrl) || string.IsNullOrWhiteSpace(info.PackageSha256))
            throw new InvalidDataException("The launcher update has no package URL or SHA-256.");
        var version = string.Concat((info.AvailableVersion ?? "unknown").Split(Path.GetInvalidFileNameChars()));
        Directory.CreateDirectory(LauncherRuntimePaths.UpdatesRoot);
        var packagePath = Path.Combine(LauncherRuntimePaths.UpdatesRoot, $"launcher-{version}.zip");
        var partialPath = packagePath + ".partial";
        try
        {
            long existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, info.PackageUrl);
            if (existing > 0)
                request.Headers.Range = new RangeHeaderValue(existing, null);
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A partial file as long as the package (or longer) can't be resumed: it starts over.
            if (existing > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partialPath);
                return await DownloadPackageAsync(info, progress, cancellationToken, manageRetryHistory);
            }
            response.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole file, which then starts over.
            var resuming = response.StatusCode == HttpStatusCode.PartialContent;
            if (!resuming)
                existing = 0;
            var total = response.Content.Headers.ContentLength + existing;
            var done = existing;
            var watch = Stopwatch.StartNew();
            var lastReport = -TimeSpan.FromSeconds(1);
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(partialPath, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    // Reported at most four times a second, and once at the end.
                    if (watch.Elapsed - lastReport < TimeSpan.FromMilliseconds(250) && done != total)
                        continue;
                    lastReport = watch.Elapsed;
                    progress?.Report(new LauncherDownloadProgress
                    {
                        Stage = "Downloading package",
                        BytesDownloaded = done,
                        TotalBytes = total,
                        Percent = total > 0 ? done * 100d / total.Value : 0,
                        BytesPerSecond = (done - existing) / Math.Max(watch.Elapsed.TotalSeconds, 0.001),
                        IsResuming = resuming
                    });
                }
            }

            progress?.Report(new LauncherDownloadProgress { Stage = "Verifying", BytesDownloaded = done, TotalBytes = total });
            string actual;
            await using (var package = File.OpenRead(partialPath))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(package, cancellationToken));
            if (!actual.Equals(info.PackageSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partialPath);
                throw new InvalidDataException($"Launcher update package hash mismatch: expected {info.PackageSha256}, got {actual}.");
            }

            File.Move(partialPath, packagePath, overwrite: true);
            progress?.Report(new LauncherDownloadProgress { Stage = "Verifying", Percent = 100, BytesDownloaded = done, TotalBytes = total });
            LauncherDiagnosticsLog.AppendLauncherUpdate("UpdateService", $"Package {packagePath} verified ({done} bytes).");
            return packagePath;
        }
        catch (OperationCanceledException) when (manageRetryHistory)
        {
            File.Delete(partialPath);
            throw;
        }
    }

    /// <summary>
    /// Starts the updater, which waits for this process to exit before it installs the package into
    /// targetDirectory and restarts restartExecutable.
    /// </summary>
    public void StartUpdater(string updaterPath, string packagePath, string restartExecutable, string targetDirectory, string? version)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = updaterPath,
            WorkingDirectory = Path.GetDirectoryName(updaterPath) ?? targetDirectory,
            UseShellExecute = false
        };
        foreach (var argument in new[] { "--pid", Environment.ProcessId.ToString(), "--package", packagePath, "--target", targetDirectory, "--restart", restartExecutable })
            startInfo.ArgumentList.Add(argument);
        if (!string.IsNullOrWhiteSpace(version))
        {
            startInfo.ArgumentList.Add("--version");
            startInfo.ArgumentList.Add(version);
        }

        using var updater = Process.Start(startInfo) ?? throw new InvalidOperationException("The launcher updater could not be started.");
        LauncherDiagnosticsLog.AppendLauncherUpdate("UpdateService", $"Updater {updaterPath} started (PID {updater.Id}) for version {version ?? "unknown"}.");
    }
}
