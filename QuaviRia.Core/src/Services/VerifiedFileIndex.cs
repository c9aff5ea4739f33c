using System.IO;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

/// <summary>
/// Caches file hash results from a previous verified repair scan, keyed by relative path
/// and gated by (size, last write time).
/// </summary>
public sealed class VerifiedFileIndex
{
    /// <summary>
    /// Current cache file name; GetPath passes the older name to MigrateFile.
    /// </summary>
    private const string FileName = ".respawn-verified-files.json";

    private readonly string _path;
    private readonly Dictionary<string, Entry> _records;
    private readonly object _sync = new();
    /// <summary>
    /// Set when a record is written or actually removed, so removing an unknown path leaves the
    /// index unchanged.
    /// </summary>
    private bool _dirty;

    private VerifiedFileIndex(string path, Dictionary<string, Entry> records)
    {
        _path = path;
        _records = records;
    }

    public static string GetPath(GameInstallInfo install) =>
        RespawnStateFiles.MigrateFile(Path.GetFullPath(install.LaunchRootPath), FileName, ".lumen-verified-files.json");

    public static VerifiedFileIndex Load(GameInstallInfo install)
    {
        var path = GetPath(install);
        try
        {
            if (File.Exists(path))
            {
                var document = JsonConvert.DeserializeObject<Document>(File.ReadAllText(path));
                // Only format 1 with a files map is accepted; any other format is treated like a
                // missing cache and starts empty.
                if (document is { Format: 1, Files: not null })
                    return new VerifiedFileIndex(path, new Dictionary<string, Entry>(document.Files, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Hash cache is a performance optimization only. A missing or corrupt cache
            // falls back to an empty index.
        }

        return new VerifiedFileIndex(path, new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>The recorded hash, while the file keeps the size and write time it had then.</summary>
    public string? TryGetKnownHash(string relativePath, string targetPath)
    {
        var file = new FileInfo(targetPath);
        lock (_sync)
            return file.Exists && _records.TryGetValue(relativePath, out var entry) && entry.Size == file.Length && entry.WriteTicksUtc == file.LastWriteTimeUtc.Ticks
                ? entry.Hash
                : null;
    }

    public void Record(string relativePath, string targetPath, string hash)
    {
        var file = new FileInfo(targetPath);
        lock (_sync)
        {
            _records[relativePath] = new Entry { Size = file.Length, WriteTicksUtc = file.LastWriteTimeUtc.Ticks, Hash = hash };
            _dirty = true;
        }
    }

    public void Save()
    {
        lock (_sync)
        {
            if (!_dirty)
                return;
            try
            {
                File.WriteAllText(_path, JsonConvert.SerializeObject(new Document { Files = _records }));
                _dirty = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public void Forget(string relativePath)
    {
        // Remove returns false for unknown paths, so the OR keeps an earlier dirty flag set.
        lock (_sync)
            _dirty |= _records.Remove(relativePath);
    }

    private sealed class Document
    {
        [JsonProperty("format")]
        public int Format { get; set; } = 1;

        [JsonProperty("files")]
        public Dictionary<string, Entry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class Entry
    {
        /// <summary>
        /// Short JSON names keep the cache file small, since it holds one entry per game file.
        /// </summary>
        [JsonProperty("s")]
        public long Size { get; set; }

        [JsonProperty("t")]
        public long WriteTicksUtc { get; set; }

        [JsonProperty("h")]
        public string Hash { get; set; } = string.Empty;
    }
}
