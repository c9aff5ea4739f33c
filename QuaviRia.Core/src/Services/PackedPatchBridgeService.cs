using System.Diagnostics;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Utilities;

namespace QuaviRia.Core.Services;

/// <summary>
/// Reads and writes files that live inside the client's category archives (element/gfx.pck and
/// so on) through the pack helper, RespawnBrand.PackBridgeExecutableName, which ships under
/// .support/packbridge (or support/packbridge, packbridge) beside the launcher.
/// </summary>
public sealed class PackedPatchBridgeService
{
    /// <summary>Any non-.pck file at least one folder below element/{category}/, as the plan sees it.</summary>
    public bool IsPackedOverlayRelativePath(string relativePath) =>
        PatchPlanService.TryGetPackedOverlayCategory(relativePath) is not null;

    public bool IsSupportAvailable(out string? error)
    {
        error = ResolveHelperPath() is null ? $"Launcher pack bridge support files were not found ({RespawnBrand.PackBridgeExecutableName})." : null;
        return error is null;
    }

    /// <summary>The category's archive: "element/gfx/a/b.dds" lives in element/gfx.pck.</summary>
    public string ResolvePackedTargetFilePath(GameInstallInfo install, string relativePath) =>
        Path.Combine(install.LaunchRootPath, "element", relativePath.Replace('\\', '/').TrimStart('/').Split('/')[1] + ".pck");

    /// <summary>
    /// Extracts the member into the install's stage folder and hashes it. Failures are returned as
    /// results, never thrown, except cancellation.
    /// </summary>
    public async Task<PackedVerificationResult> VerifyAsync(GameInstallInfo install, string relativePath, string expectedHash, CancellationToken cancellationToken, long? size = null)
    {
        var output = Path.Combine(LauncherRuntimePaths.GetPackBridgeStageDirectory(install.LaunchRootPath), Guid.NewGuid().ToString("N") + ".member");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            await RunAsync(cancellationToken, "read", ResolvePackedTargetFilePath(install, relativePath), MemberName(relativePath), output);
            var actual = await FileHashUtility.ComputeAsync(output, expectedHash, cancellationToken);
            var bytes = new FileInfo(output).Length;
            var match = actual.Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase) && (size is null || size == bytes);
            return new PackedVerificationResult(match ? "match" : "hash_mismatch", expectedHash, actual, bytes, Reader: "packbridge");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return PackedVerificationResult.FromException(exception);
        }
        finally
        {
            try { File.Delete(output); } catch (IOException) { }
        }
    }

    public async Task<bool> MatchesAsync(GameInstallInfo install, string relativePath, string expectedHash, CancellationToken cancellationToken) =>
        (await VerifyAsync(install, relativePath, expectedHash, cancellationToken)).IsMatch;

    /// <summary>Adds or replaces the member in its archive, in place.</summary>
    public Task WriteAsync(GameInstallInfo install, string relativePath, string sourcePath, CancellationToken cancellationToken) =>
        RunAsync(cancellationToken, "write", ResolvePackedTargetFilePath(install, relativePath), MemberName(relativePath), sourcePath);

    /// <summary>Members are named below element/, e.g. "gfx/a/b.dds".</summary>
    private static string MemberName(string relativePath) => relativePath.Replace('\\', '/').TrimStart('/')["element/".Length..];

    private static string? ResolveHelperPath() =>
        new[] { ".support", "support", string.Empty }
            .Select(folder => Path.Combine(AppContext.BaseDirectory, folder, "packbridge", RespawnBrand.PackBridgeExecutableName))
            .FirstOrDefault(File.Exists);

    /// <summary>The helper prints one outcome word and exits 0 only when it succeeded.</summary>
    private static async Task RunAsync(CancellationToken cancellationToken, params string[] arguments)
    {
        var start = new ProcessStartInfo(ResolveHelperPath() ?? throw new FileNotFoundException("Launcher pack bridge support files were not found.", RespawnBrand.PackBridgeExecutableName))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        using var stop = cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } });
        var outcome = (await process.StandardOutput.ReadToEndAsync(cancellationToken)).Trim();
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
            throw new PackedBridgeException($"The pack helper could not {arguments[0]} {arguments[2]} ({outcome}).", outcome, process.ExitCode);
    }
}
