/*
 * The outcome of checking whether a client patch can start: readiness, the failure code and
 * reason, packed-bridge needs, program-files placement and free disk space.
 */
namespace QuaviRia.Core.Models;

public sealed class PatchApplyPreflightResult
{
    public bool IsReady { get; init; }

    public string? ErrorMessage { get; init; }

    public string? FailureReason { get; init; }

    public string? FailureCode { get; init; }

    public int? Win32Error { get; init; }

    public bool RequiresPackedBridge { get; init; }

    public bool PackedBridgeAvailable { get; init; }

    public bool IsUsingProgramFilesPath { get; init; }

    public long RequiredFreeBytes { get; init; }

    public long AvailableFreeBytes { get; init; }
}

public sealed class PatchPreflightException : InvalidOperationException
{
    /// <summary>
    /// When ErrorMessage is null, a generic message is used. The full result stays on Result for
    /// callers that catch the exception.
    /// </summary>
    public PatchPreflightException(PatchApplyPreflightResult result)
        : base(result.ErrorMessage ?? "The client update could not start.") => Result = result;

    public PatchApplyPreflightResult Result { get; }
}
