/*
 * Turns an update exception into a short failure code, picks the user advice for that code, and
 * builds a plain-text support report. RecoveryAdvice derives its text from FailureCode, so both
 * always agree.
 */
using System.Net.Http;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>Failure codes, advice and copyable support details for a failed client update.</summary>
public static class PatchSupportSummary
{
    /// <summary>
    /// Patterns are matched in order. TaskCanceledException with an inner TimeoutException must
    /// come before OperationCanceledException, which it derives from; otherwise a timed-out
    /// download would read as cancelled. FileNotFoundException and DirectoryNotFoundException are
    /// IOExceptions, so they are matched before the HResult checks. The low 16 bits of an
    /// IOException's HResult hold the Windows error code: 32 or 33 map to file_in_use, and 39 or
    /// 112 map to insufficient_space.
    /// </summary>
    public static string FailureCode(Exception exception) => exception switch
    {
        PatchPreflightException preflight => preflight.Result.FailureCode ?? "preflight_failed",
        PackedPatchVerificationException packed => packed.Result.Code,
        PackedBridgeException => PackedVerificationResult.FromException(exception).Code,
        InvalidDataException => "hash_mismatch",
        HttpRequestException or TimeoutException or EndOfStreamException or TaskCanceledException { InnerException: TimeoutException } => "download_failed",
        OperationCanceledException => "cancelled",
        UnauthorizedAccessException => "access_denied",
        FileNotFoundException or DirectoryNotFoundException => "support_or_file_missing",
        IOException when (exception.HResult & 0xFFFF) is 32 or 33 => "file_in_use",
        IOException when (exception.HResult & 0xFFFF) is 39 or 112 => "insufficient_space",
        _ => "apply_failed"
    };

    /// <summary>
    /// Codes with no advice of their own, such as preflight or packed-verification codes, get the
    /// general rollback text.
    /// </summary>
    public static string RecoveryAdvice(Exception exception) => FailureCode(exception) switch
    {
        "insufficient_space" => "Free some disk space, then retry the update.",
        "file_in_use" => "Close the game and other launchers, then retry the update.",
        "access_denied" => "Windows denied access to the client folder. Move the client to a writable games folder or run the launcher as administrator.",
        "support_or_file_missing" => "A launcher support file is missing. Update or reinstall the launcher, then retry.",
        "hash_mismatch" => "A downloaded file did not match the update, so changed files were rolled back. Retry; if it repeats, use Verify Files.",
        "download_failed" => "The download server could not be reached. Check the connection and retry.",
        "cancelled" => "The update was cancelled and changed files were rolled back.",
        _ => "The update did not finish and changed files were rolled back. Retry, or use Verify Files and copy the support details."
    };

    /// <summary>No account, path or credential is included.</summary>
    public static string Build(string? launcherVersion, string? serverProfileCode, string? clientLocaleCode, string? localClientVersion, string? remoteClientVersion, string? stage, string? failureCode, string? supportReference, string? uiLanguage, string? failureReason, int? win32Error) =>
        string.Join(Environment.NewLine,
            "Respawn client update support details",
            $"Reference: {supportReference ?? "none"}",
            $"Stage: {stage ?? "none"}; code: {failureCode ?? "none"}; reason: {failureReason ?? "none"}; Windows error: {win32Error?.ToString() ?? "none"}",
            $"Launcher: {launcherVersion}; UI language: {uiLanguage}",
            $"Server: {serverProfileCode}; client locale: {clientLocaleCode}",
            $"Client version: local {localClientVersion ?? "unknown"}, remote {remoteClientVersion ?? "unknown"}",
            $"Time (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
}
