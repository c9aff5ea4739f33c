/*
 * Turns launcher events into payloads, appends each one to a JSON list on disk, and then tries to
 * upload the whole list. QueueGate is static, so every instance in the process shares it for each
 * read-modify-write of the file and for the upload-then-delete. SessionId and sequenceNumber are
 * also static, so all events from one process share an id and get increasing numbers. An event is
 * written to disk before any send, so it survives a failed or skipped upload.
 */
using System.Text.Json;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>
/// Sends launcher events through ClassicApiService. Every report is first added to the on-disk
/// queue (RemoteDiagnosticsQueuePath); the queue is sent whole and removed only once a send
/// succeeds, so what can't be sent (no session yet, or the server refuses) waits for the next
/// flush.
/// </summary>
public sealed class LauncherRemoteDiagnosticsService
{
    /// <summary>
    /// This is a count of characters taken from the end of the launcher log.
    /// </summary>
    private const int LogExcerptLength = 4000;
    private static readonly SemaphoreSlim QueueGate = new(1, 1);
    private static readonly string SessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Interlocked.Increment returns 1 for the first event, so numbering starts at 1.
    /// </summary>
    private static long sequenceNumber;
    private readonly ClassicApiService apiService = new();

    /// <summary>Fire-and-forget form of ReportAsync.</summary>
    public void Report(
        LauncherSettings settings,
        string? accessToken,
        LauncherDiagnosticContextSnapshot context,
        string eventName,
        string phase,
        string severity,
        string? message,
        IReadOnlyDictionary<string, string?>? metadata,
        bool includeLogExcerpt = false)
    {
        // The task is discarded, so the caller neither waits for it nor sees its exceptions.
        _ = Task.Run(() => ReportAsync(settings, accessToken, context, eventName, phase, severity, message, metadata, includeLogExcerpt));
    }

    public async Task ReportAsync(
        LauncherSettings settings,
        string? accessToken,
        LauncherDiagnosticContextSnapshot context,
        string eventName,
        string phase,
        string severity,
        string? message,
        IReadOnlyDictionary<string, string?>? metadata,
        bool includeLogExcerpt = false,
        CancellationToken cancellationToken = default)
    {
        var payload = new LauncherDiagnosticEventPayload
        {
            SessionId = SessionId,
            SequenceNumber = Interlocked.Increment(ref sequenceNumber),
            EventName = eventName,
            EventPhase = phase,
            Severity = severity,
            Message = message,
            ReportedUsername = context.ReportedUsername,
            LauncherVersion = context.LauncherVersion,
            LauncherChannel = context.LauncherChannel,
            MachineName = context.MachineName,
            ServerProfileCode = context.ServerProfileCode,
            ClientLocaleCode = context.ClientLocaleCode,
            InstallRoot = context.InstallRoot,
            LaunchRoot = context.LaunchRoot,
            SelectedRoleName = context.SelectedRoleName,
            LogExcerpt = includeLogExcerpt ? ReadLogExcerpt() : null,
            // Keys without a value are left out.
            Metadata = (metadata ?? new Dictionary<string, string?>())
                .Where(pair => pair.Value is not null)
                .ToDictionary(pair => pair.Key, pair => pair.Value!)
        };

        await QueueGate.WaitAsync(cancellationToken);
        try
        {
            // The file is read, extended and rewritten under the gate so that two concurrent
            // reports cannot overwrite each other's additions.
            var queue = ReadQueue();
            queue.Add(payload);
            WriteQueue(queue);
        }
        finally
        {
            QueueGate.Release();
        }

        // The gate is released before this call because FlushQueuedReportsAsync takes the same
        // gate and SemaphoreSlim is not reentrant; holding the gate here would make the flush wait
        // forever.
        await FlushQueuedReportsAsync(settings, accessToken, cancellationToken);
    }

    /// <summary>Fire-and-forget form of FlushQueuedReportsAsync.</summary>
    public void FlushQueuedReports(LauncherSettings settings, string? accessToken)
    {
        _ = Task.Run(() => FlushQueuedReportsAsync(settings, accessToken));
    }

    /// <summary>Without a session nothing is sent; a failed send is logged and leaves the queue as it was.</summary>
    public async Task FlushQueuedReportsAsync(LauncherSettings settings, string? accessToken, CancellationToken cancellationToken = default)
    {
        // Without a token the method returns before touching the file, so events pile up until a
        // flush with a session.
        if (string.IsNullOrWhiteSpace(accessToken))
            return;
        await QueueGate.WaitAsync(cancellationToken);
        try
        {
            var queue = ReadQueue();
            // An empty queue sends no request.
            if (queue.Count == 0)
                return;
            await apiService.SendLauncherDiagnosticsAsync(settings, accessToken, new LauncherDiagnosticsUploadRequest { Events = queue }, cancellationToken);
            // The gate is still held here, so any report queued during the send waits and cannot
            // be deleted unsent.
            File.Delete(LauncherRuntimePaths.RemoteDiagnosticsQueuePath);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation is not caught here and propagates; finally still releases the gate.
            LauncherDiagnosticsLog.AppendLauncher("RemoteDiagnostics", "Queued reports kept: " + ex.Message);
        }
        finally
        {
            QueueGate.Release();
        }
    }

    /// <summary>
    /// A missing file, or a file holding JSON null, gives an empty list.
    /// </summary>
    private static List<LauncherDiagnosticEventPayload> ReadQueue() =>
        File.Exists(LauncherRuntimePaths.RemoteDiagnosticsQueuePath)
            ? JsonSerializer.Deserialize<List<LauncherDiagnosticEventPayload>>(File.ReadAllText(LauncherRuntimePaths.RemoteDiagnosticsQueuePath)) ?? new()
            : new();

    private static void WriteQueue(List<LauncherDiagnosticEventPayload> queue)
    {
        // LocalAppRoot is created first, so the write does not fail for lack of that folder on
        // first use.
        Directory.CreateDirectory(LauncherRuntimePaths.LocalAppRoot);
        File.WriteAllText(LauncherRuntimePaths.RemoteDiagnosticsQueuePath, JsonSerializer.Serialize(queue));
    }

    private static string? ReadLogExcerpt()
    {
        try
        {
            // FileShare.ReadWrite lets the log be read while another stream has it open for
            // writing.
            using var log = new FileStream(LauncherRuntimePaths.LauncherLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var text = new StreamReader(log).ReadToEnd();
            // For a 10,000-character log, text[^4000..] keeps characters 6000 to 9999.
            return text.Length > LogExcerptLength ? text[^LogExcerptLength..] : text;
        }
        catch (IOException)
        {
            // A missing or unreadable log leaves the excerpt null, and the event is still queued.
            return null;
        }
    }
}
