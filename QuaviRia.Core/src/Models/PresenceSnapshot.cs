/*
 * Describes what the player is doing for presence display: server, realm, user and address, and
 * whether the game runs with its process id and start time.
 */
namespace QuaviRia.Core.Models;

public sealed class PresenceSnapshot
{
    /// <summary>
    /// Unset names fall back to "Respawn" and "Unknown Realm".
    /// </summary>
    public string ServerName { get; init; } = "Respawn";

    public string RealmName { get; init; } = "Unknown Realm";

    public string UserName { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public bool IsGameRunning { get; init; }

    public int? ProcessId { get; init; }

    public DateTime? StartedAt { get; init; }
}
