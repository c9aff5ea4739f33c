namespace QuaviRia.Core.Services;

/// <summary>
/// Free space a patch needs on each volume: the bytes that stay there, plus the largest staging
/// peak on that volume, since staged copies are written one at a time.
/// </summary>
public sealed class PatchStorageBudget
{
    private readonly Func<string, string?>? _volumeOf;
    private readonly Dictionary<string, (string Path, long Bytes, long Peak)> _volumes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Without a resolver, a path's volume is its root.</summary>
    public PatchStorageBudget(Func<string, string?>? volumeOf) => _volumeOf = volumeOf;

    public void Add(string path, long cumulativeBytes, long stagingPeakBytes)
    {
        var volume = _volumeOf?.Invoke(path) ?? Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
        var (first, bytes, peak) = _volumes.TryGetValue(volume, out var current) ? current : (path, 0L, 0L);
        _volumes[volume] = (first, checked(bytes + cumulativeBytes), Math.Max(peak, stagingPeakBytes));
    }

    public IReadOnlyList<PatchStorageRequirement> Requirements =>
        _volumes.Values.Select(volume => new PatchStorageRequirement(volume.Path, checked(volume.Bytes + volume.Peak))).ToList();

    public static long? AvailableBytes(string path)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

public sealed record PatchStorageRequirement(string Path, long Bytes);
