/*
 * Lists the unclaimed rewards to claim, today's first and then earlier days by Day. Today is free,
 * and every other day costs its catch-up cost, at least 1.
 */
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

public static class DailyDevotionClaimPlan
{
    public static List<ClassicDailyRewardDaySummary> Build(IEnumerable<ClassicDailyRewardDaySummary> rewards)
        => rewards.Where(r => !r.Claimed && ((r.IsToday && r.Claimable) || (r.IsPast && !r.IsToday)))
            .OrderBy(r => !r.IsToday ? 1 : 0).ThenBy(r => r.Day).ToList();

    public static int Cost(IEnumerable<ClassicDailyRewardDaySummary> rewards)
        => rewards.Sum(r => r.IsToday ? 0 : Math.Max(1, r.CatchUpCost));
}
