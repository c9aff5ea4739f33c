using QuaviRia.Core.Models;
using QuaviRia.Core.Utilities;

namespace QuaviRia.Core.Services;

public static class PackedArchiveReadFallback
{
    /// <summary>
    /// The entries rebuilt together when a plan replaces element/models.pck and also carries
    /// models overlays: the root, its .pkx and the overlays. Null otherwise.
    /// </summary>
    public static IReadOnlyCollection<PatchPlanEntry>? GetModelsRebuildCohort(PatchPlan plan)
    {
        var cohort = plan.Entries.Where(e => e.RelativePath.StartsWith("element/models", StringComparison.OrdinalIgnoreCase)
            && (e.RelativePath.Length == "element/models.pck".Length || e.RelativePath.StartsWith("element/models/", StringComparison.OrdinalIgnoreCase))).ToList();
        return cohort.Any(e => e.RelativePath.Equals("element/models.pck", StringComparison.OrdinalIgnoreCase))
            && cohort.Any(e => e.RelativePath.StartsWith("element/models/", StringComparison.OrdinalIgnoreCase)) ? cohort : null;
    }

    /// <summary>The rebuilt archive holds every member once; an unknown size is charged 512 MiB.</summary>
    public static long ModelsRebuildSizeBound(IEnumerable<long?> sizes) => sizes.Aggregate(0L, (sum, size) => checked(sum + (size ?? 512L * 1024 * 1024)));

    /// <summary>
    /// Checks a root archive that carries overlays. The embedded catalogs of baseline members are
    /// not shipped, so the archive only counts as a complete baseline while the whole file still
    /// has its listed hash.
    /// </summary>
    public static bool VerifyCompleteBaseline(string targetPath, string expectedHash, string[] overlayPaths, CancellationToken cancellationToken, Action<int, int> progress)
    {
        var matches = FileHashUtility.MatchesAsync(targetPath, expectedHash, cancellationToken).GetAwaiter().GetResult();
        progress(1, 1);
        return matches;
    }
}
