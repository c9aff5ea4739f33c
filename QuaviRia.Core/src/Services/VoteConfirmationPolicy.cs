using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

/// <summary>
/// Detects a freshly confirmed XTREMETOP100 vote from account auto-refresh snapshots.
/// The source is account-history only, so an existing recent vote cannot be mistaken for fresh confirmation.
/// </summary>
public static class VoteConfirmationPolicy
{
    /// <summary>
    /// True when any xtremetop100 vote has a timestamp strictly later than previousVote; with no
    /// previous vote, any timestamped xtremetop100 vote counts. Votes without CreatedAtUtc are
    /// ignored.
    /// </summary>
    public static bool HasNewVote(ClassicAccountSummary account, DateTimeOffset? previousVote) =>
        account.LatestVotes.Any(v =>
            string.Equals(v.Website, "xtremetop100", StringComparison.OrdinalIgnoreCase) && v.CreatedAtUtc is { } at &&
            (previousVote is null || at > previousVote.Value));
}
