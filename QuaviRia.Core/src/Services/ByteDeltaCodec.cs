/*
 * Builds and replays a content-defined binary delta between two files. Create hashes base and
 * target with SHA-256, cuts the base into variable-size chunks and indexes each chunk by its
 * SHA-256, then cuts the target the same way and writes a gzip stream of operations that either
 * copy a base range or insert literal bytes. Apply checks the header and the base hash against the
 * caller's expected values, then replays the operations into a new file while hashing it. The
 * rebuilt file is rejected unless its size, end marker, trailing data and hash all match. Hash and
 * Scan both rewind the stream they are given, so the same open file can be read several times.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace QuaviRia.Core.Services;

public static class ByteDeltaCodec
{
    public const string Format = "lumen-copy-v1";
    /// <summary>
    /// Every chunk except the last one in a file is at least MinChunk bytes and none exceeds
    /// MaxChunk. Apply sizes its buffer from MaxChunk and bounds the operation count with MinChunk.
    /// </summary>
    private const int MinChunk = 16384;
    private const int MaxChunk = 262144;

    public sealed record Receipt(string BaseSha256, long BaseSize, string TargetSha256, long TargetSize, string Sha256, long Size, long ReusedBytes);

    private static readonly byte[] Magic = "LUMD0001"u8.ToArray();
    /// <summary>
    /// The table comes from a fixed seed, so chunk cuts depend only on file content and identical
    /// regions in base and target cut the same way.
    /// </summary>
    private static readonly ulong[] Gear = MakeGear();

    public static Receipt Create(string basePath, string targetPath, string deltaPath, CancellationToken cancellationToken = default)
    {
        byte[] baseHash, targetHash;
        Dictionary<string, (long Offset, int Length)> index;
        using (var baseStream = OpenRead(basePath))
        using (var targetStream = OpenRead(targetPath))
        {
            baseHash = Hash(baseStream, cancellationToken);
            targetHash = Hash(targetStream, cancellationToken);
            index = new Dictionary<string, (long, int)>(StringComparer.Ordinal);
            // TryAdd keeps the first offset when the same chunk content repeats in the base.
            Scan(baseStream, (bytes, offset) => index.TryAdd(Convert.ToHexString(SHA256.HashData(bytes.Span)), (offset, bytes.Length)), cancellationToken);
        }

        long reused = 0;
        // CreateNew makes the call throw rather than overwrite an existing delta file.
        using (var outputStream = new FileStream(deltaPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var gzip = new GZipStream(outputStream, CompressionLevel.Optimal))
        using (var writer = new BinaryWriter(gzip, Encoding.UTF8, true))
        using (var targetStream = OpenRead(targetPath))
        {
            // The header is the 8-byte magic, two 32-byte hashes, then the base and target
            // lengths, in the order Apply reads them.
            writer.Write(Magic);
            writer.Write(baseHash);
            writer.Write(targetHash);
            writer.Write(new FileInfo(basePath).Length);
            writer.Write(new FileInfo(targetPath).Length);
            Scan(targetStream, (bytes, _) =>
            {
                var hash = Convert.ToHexString(SHA256.HashData(bytes.Span));
                // A copy operation is 0, an 8-byte offset and a 4-byte length. A literal is 1, a
                // 4-byte length and the raw bytes. 255 ends the stream.
                if (index.TryGetValue(hash, out var match) && match.Length == bytes.Length)
                {
                    writer.Write((byte)0);
                    writer.Write(match.Offset);
                    writer.Write(match.Length);
                    reused += match.Length;
                }
                else { writer.Write((byte)1); writer.Write(bytes.Length); writer.Write(bytes.Span); }
            }, cancellationToken);
            writer.Write((byte)255);
        }
        // The delta is reopened only after the writer block has been disposed, so the finished
        // gzip output is what gets hashed and measured.
        using var deltaStream = OpenRead(deltaPath);
        return new(Convert.ToHexString(baseHash), new FileInfo(basePath).Length, Convert.ToHexString(targetHash), new FileInfo(targetPath).Length, Convert.ToHexString(Hash(deltaStream, cancellationToken)), deltaStream.Length, reused);
    }

    public static void Apply(string basePath, string deltaPath, string outputPath, string expectedBaseSha256, string expectedTargetSha256, long expectedTargetSize, CancellationToken cancellationToken = default)
    {
        if (!IsSha256(expectedBaseSha256) || !IsSha256(expectedTargetSha256) || expectedTargetSize < 0) throw new InvalidDataException("Invalid byte-delta identity.");
        using var baseStream = OpenRead(basePath);
        using var encodedStream = OpenRead(deltaPath);
        using var gzip = new GZipStream(encodedStream, CompressionMode.Decompress);
        using var reader = new BinaryReader(gzip, Encoding.UTF8, true);
        // Each header field must match the caller's expected values, and the base length must
        // match the actual base file.
        if (!reader.ReadBytes(8).SequenceEqual(Magic) || !reader.ReadBytes(32).SequenceEqual(Convert.FromHexString(expectedBaseSha256)) || !reader.ReadBytes(32).SequenceEqual(Convert.FromHexString(expectedTargetSha256)) || reader.ReadInt64() != baseStream.Length || reader.ReadInt64() != expectedTargetSize) throw new InvalidDataException("Byte-delta header does not match the manifest.");
        // Hash rewinds the base stream to 0 afterwards, so the copy reads below can seek freely.
        if (!Hash(baseStream, cancellationToken).SequenceEqual(Convert.FromHexString(expectedBaseSha256))) throw new InvalidDataException("Byte-delta base has changed.");
        using var outputStream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var outputHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[MaxChunk];
        long produced = 0, operations = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var kind = reader.ReadByte();
            if (kind == 255) break;
            // Because every chunk but the last has at least MinChunk bytes, at most size/MinChunk
            // + 1 operations can occur. A 40000-byte target allows 40000/16384 + 1 = 3, matching
            // the cuts 16384, 16384 and 7232.
            if (++operations > expectedTargetSize / MinChunk + 1) throw new InvalidDataException("Too many byte-delta operations.");
            long offset = kind == 0 ? reader.ReadInt64() : 0;
            int length = reader.ReadInt32();
            // Bounding the length by the remaining expected size means produced can never pass
            // expectedTargetSize.
            if (kind > 1 || length <= 0 || length > buffer.Length || length > expectedTargetSize - produced) throw new InvalidDataException("Invalid byte-delta operation.");
            if (kind == 0)
            {
                // Comparing against Length - length avoids overflowing offset + length.
                if (offset < 0 || offset > baseStream.Length - length) throw new InvalidDataException("Byte-delta copy is outside its base.");
                baseStream.Position = offset;
                baseStream.ReadExactly(buffer.AsSpan(0, length));
            }
            else gzip.ReadExactly(buffer.AsSpan(0, length));
            outputStream.Write(buffer, 0, length); outputHash.AppendData(buffer, 0, length); produced += length;
        }
        // Reading one more byte must hit end of stream, so data after the end marker is rejected.
        if (produced != expectedTargetSize || gzip.ReadByte() != -1 || !outputHash.GetHashAndReset().SequenceEqual(Convert.FromHexString(expectedTargetSha256))) throw new InvalidDataException("Reconstructed file failed byte-delta verification.");
        cancellationToken.ThrowIfCancellationRequested();
        outputStream.Flush(true);
    }

    /// <summary>
    /// Exactly 64 hex digits in either case, the form Convert.FromHexString accepts for a 32-byte
    /// hash.
    /// </summary>
    public static bool IsSha256(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    private static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan);

    private static byte[] Hash(FileStream stream, CancellationToken token)
    {
        stream.Position = 0;
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] b = new byte[1048576]; int n;
        while ((n = stream.Read(b)) > 0) { token.ThrowIfCancellationRequested(); h.AppendData(b, 0, n); }
        stream.Position = 0;
        return h.GetHashAndReset();
    }

    /// <summary>
    /// The callback's memory points into a buffer that is reused, so it is only valid during the
    /// call.
    /// </summary>
    private static void Scan(FileStream stream, Action<ReadOnlyMemory<byte>, long> chunk, CancellationToken token)
    {
        stream.Position = 0;
        byte[] input = new byte[1048576], current = new byte[MaxChunk];
        int n, size = 0; long start = 0; ulong rolling = 0;
        const ulong mask = 65535;
        while ((n = stream.Read(input)) > 0)
        {
            token.ThrowIfCancellationRequested();
            for (int i = 0; i < n; i++)
            {
                // The shift moves each byte's contribution up one bit per later byte, and carries
                // only go upward. So the low 16 bits depend only on the last 16 bytes.
                byte b = input[i]; current[size++] = b; rolling = (rolling << 1) + Gear[b];
                // Past MinChunk, a cut happens when the low 16 mask bits are zero, or is forced at
                // MaxChunk. Resetting rolling makes each chunk's cut depend only on that chunk's
                // own bytes.
                if (size >= MinChunk && ((rolling & mask) == 0 || size >= MaxChunk)) { chunk(current.AsMemory(0, size), start); start += size; size = 0; rolling = 0; }
            }
        }
        // The tail chunk may be shorter than MinChunk, or is absent when the file is empty.
        if (size > 0) chunk(current.AsMemory(0, size), start);
    }

    private static ulong[] MakeGear()
    {
        var values = new ulong[256]; ulong value = 7815273010782563444UL;
        // These are xorshift steps, giving 256 pseudo-random values that are the same on every
        // run.
        for (int i = 0; i < values.Length; i++) { value ^= value << 13; value ^= value >> 7; value ^= value << 17; values[i] = value; }
        return values;
    }
}
