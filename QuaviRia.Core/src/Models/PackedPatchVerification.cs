/*
 * Classifies failures of packed-archive verification into diagnostic codes and builds the messages
 * shown to users. FromException takes a Windows error code from a Win32Exception, or from an
 * HRESULT in the 0x8007xxxx family. When the exception is a PackedBridgeException, it also keeps
 * the helper's outcome and exit code. FailureMessage turns the code and whatever details are
 * present into text. PackedPatchVerificationException carries the result and uses that text as its
 * own message.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;

namespace QuaviRia.Core.Models;

public sealed class PackedBridgeException : InvalidOperationException
{
    public PackedBridgeException(string message, string outcome, int exitCode)
        : base(message) => (Outcome, ExitCode) = (outcome, exitCode);

    public string Outcome { get; } = "unknown_failure";

    public int ExitCode { get; }
}

public sealed record PackedVerificationResult(
    string Code,
    string? ExpectedHash = null,
    string? ActualHash = null,
    long? Bytes = null,
    int? ErrorCode = null,
    string? ExceptionType = null,
    string? Reader = null,
    string? NativeOutcome = null,
    int? NativeExitCode = null,
    string? ManagedHResult = null)
{
    /// <summary>
    /// The check is an exact, case-sensitive comparison, so any other code counts as a failure.
    /// </summary>
    public bool IsMatch => Code == "match";

    public static PackedVerificationResult FromException(Exception exception)
    {
        var win32 = exception as Win32Exception;
        // A Win32Exception's NativeErrorCode takes precedence. Otherwise an HRESULT of 0x80070020
        // passes the mask test and yields 0x20 = 32, which later maps to "file_in_use". HRESULTs
        // outside 0x8007xxxx give null.
        var errorCode = win32?.NativeErrorCode ?? ((exception.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? (int?)(exception.HResult & 0xFFFF)
            : null);

        // The first matching arm wins. UnauthorizedAccessException is tested before the error-code
        // arms, and an IOException carrying error 32 or 33 becomes "file_in_use" even if it is a
        // FileNotFoundException. The message tests run only when no type-based arm matched.
        var code = exception switch
        {
            PackedBridgeException bridge when bridge.Outcome == "read_refused" => "native_read_refused",
            UnauthorizedAccessException => "access_denied",
            IOException when errorCode is 32 or 33 => "file_in_use",
            Win32Exception when errorCode is 32 or 33 => "file_in_use",
            Win32Exception when errorCode == 5 => "access_denied",
            FileNotFoundException or DirectoryNotFoundException => "support_or_file_missing",
            _ when exception.Message.Contains("GetFileFromPack failed", StringComparison.Ordinal) => "native_read_refused",
            _ when exception.Message.Contains("identity", StringComparison.OrdinalIgnoreCase) => "archive_identity_changed",
            _ => "archive_read_failed"
        };

        return new PackedVerificationResult(
            code,
            ErrorCode: errorCode,
            ExceptionType: exception.GetType().Name,
            NativeOutcome: (exception as PackedBridgeException)?.Outcome,
            NativeExitCode: (exception as PackedBridgeException)?.ExitCode,
            ManagedHResult: $"0x{exception.HResult:X8}");
    }

    /// <summary>
    /// Codes without their own arm, such as "native_read_refused", get the generic support text.
    /// Each detail is appended only when it is present, and the hash details only when ActualHash
    /// is set.
    /// </summary>
    public string FailureMessage(string relativePath)
    {
        var action = Code switch
        {
            "file_in_use" => "A file is locked. Close other launchers and game clients, then retry.",
            "access_denied" => "Windows denied access. Check folder permissions and security protection history; do not disable protection.",
            "support_or_file_missing" => "A required file is unavailable. Repair the launcher support files and check security protection history.",
            "hash_mismatch" => "The extracted content does not match the update. Verification remains enforced.",
            "archive_capacity_exceeded" => "This older archive needs rebuilding before more files can be added. Close the game and use Verify Files; no unsafe archive write was attempted.",
            _ => "The archive could not be verified. Keep this diagnostic code when contacting support."
        };

        return $"Packed verification failed [{Code}] for {relativePath}. {action}" +
               (ErrorCode is null ? "" : $" Windows error: {ErrorCode}.") +
               (NativeExitCode is null ? "" : $" Helper exit: {NativeExitCode}.") +
               (ActualHash is null ? "" : $" Expected: {ExpectedHash}; actual: {ActualHash}; bytes: {Bytes}.");
    }
}

public sealed class PackedPatchVerificationException : InvalidOperationException
{
    public PackedPatchVerificationException(PackedVerificationResult result, string relativePath)
        : base(result.FailureMessage(relativePath)) =>
        (Result, RelativePath) = (result, relativePath);

    public PackedVerificationResult Result { get; }

    public string RelativePath { get; }
}
