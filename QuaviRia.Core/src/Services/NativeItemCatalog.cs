/*
 * Loads a gzip-compressed item list from a directory once, on a background task, and serves
 * lookups by numeric id. The constructor wraps Load in a Lazy task, so nothing is read until Ready
 * is first used. TryGet never starts loading. Load checks a manifest against the compressed bytes
 * and caps sizes and counts while decompressing and parsing; any failed check or caught exception
 * yields an empty dictionary rather than an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaviRia.Core.Services;

public sealed class NativeItemCatalog
{
    const long MaximumCompressedBytes = 4L * 1024 * 1024;
    const long MaximumDecompressedBytes = 32L * 1024 * 1024;
    const long MaximumManifestBytes = 64L * 1024;
    const int MaximumItems = 100_000;
    public NativeItemCatalog(string directory)
    {
        contents = new(() => Task.Run(() => Load(directory)));
    }
    readonly Lazy<Task<IReadOnlyDictionary<int, NativeItemMetadata>>> contents;
    public Task<IReadOnlyDictionary<int, NativeItemMetadata>> Ready
    {
        get
        {
            return contents.Value;
        }
    }
    public NativeItemMetadata? TryGet(int id)
    {
        // Testing IsValueCreated first keeps this read of Ready from starting the load, so null
        // comes back while the task has not been started, is still running or has faulted.
        if (!contents.IsValueCreated || !Ready.IsCompletedSuccessfully) { return null; }
        return Ready.Result.GetValueOrDefault(id);
    }
    static IReadOnlyDictionary<int, NativeItemMetadata> Load(string directory)
    {
        try
        {
        string dataPath = Path.Combine(directory, "classic-items.json.gz");
        // The length is checked before reading, so an oversized file is never pulled into memory.
        if (new FileInfo(dataPath).Length > MaximumCompressedBytes) { return new Dictionary<int, NativeItemMetadata>(); }
        byte[] raw = File.ReadAllBytes(dataPath);
        string manifestPath = Path.Combine(directory, "classic-items.manifest.json");
        if (new FileInfo(manifestPath).Length > MaximumManifestBytes) { return new Dictionary<int, NativeItemMetadata>(); }
        using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var manifest = document.RootElement;
        // The hash covers the raw compressed bytes and is compared ignoring case, so upper- or
        // lower-case hex in the manifest both match.
        if (manifest.GetProperty("schema").GetInt32() != 1 || manifest.GetProperty("server").GetString() != "classic" || !string.Equals(manifest.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(raw)), StringComparison.OrdinalIgnoreCase)) { return new Dictionary<int, NativeItemMetadata>(); }
        using var source = new MemoryStream(raw);
        using var gzip = new GZipStream(source, CompressionMode.Decompress);
        using var decompressed = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = gzip.Read(buffer)) != 0)
        {
            // The limit is tested before each chunk is written: with 10 KiB short of 32 MiB
            // already written, a 64 KiB chunk rejects the whole file.
            if (decompressed.Length + read > MaximumDecompressedBytes) { return new Dictionary<int, NativeItemMetadata>(); }
            decompressed.Write(buffer, 0, read);
        }
        using var json = JsonDocument.Parse(decompressed.ToArray());
        var root = json.RootElement;
        if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("server").GetString() != "classic") { return new Dictionary<int, NativeItemMetadata>(); }
        var result = new Dictionary<int, NativeItemMetadata>();
        foreach (var element in root.GetProperty("items").EnumerateArray())
        {
            // Each item is a four-element array of id, name, description and stack size, and one
            // malformed entry discards every item.
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 4) { return new Dictionary<int, NativeItemMetadata>(); }
            int id = element[0].GetInt32();
            string name = element[1].GetString()!;
            string description = element[2].GetString()!;
            int stackSize = element[3].GetInt32();
            // TryAdd fails on a repeated id, and the count test stops at 100,000 entries; either
            // case rejects the whole catalog.
            if (id <= 0 || string.IsNullOrWhiteSpace(name) || name.Length > 512 || description is null || description.Length > 32000 || stackSize < 1 || result.Count >= MaximumItems || !result.TryAdd(id, new NativeItemMetadata(id, name, description, stackSize))) { return new Dictionary<int, NativeItemMetadata>(); }
        }
        // The parsed count must equal the manifest's declared item count exactly.
        if (result.Count != manifest.GetProperty("items").GetInt32()) { return new Dictionary<int, NativeItemMetadata>(); }
        return result;
        }
        catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException || exception is JsonException || exception is InvalidOperationException || exception is KeyNotFoundException || exception is ArgumentException || exception is OverflowException)
        {
            return new Dictionary<int, NativeItemMetadata>();
        }
    }
}
