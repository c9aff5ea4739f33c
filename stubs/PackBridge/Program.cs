// Stand-in for the pack helper (RespawnBrand.PackBridgeExecutableName, "Respawn.PackBridge.exe"),
// the separate program through which the launcher's PackedPatchBridgeService reads and writes
// members of the client's .pck archives. It uses its own simple archive format: member bytes,
// then an index of (name, offset, length) records, then a footer of the index offset (int64),
// the member count (uint32) and the signature 131075 (uint32), the footer the launcher reads.
//   read <archive> <member> <output>   copies one member into a file
//   write <archive> <member> <source>  adds or replaces a member in place (creates the archive)
// It prints one outcome word (ok, usage, not_found, read_refused, io_failed); exit 0 only on ok.
using System.Text;

if (args.Length != 4 || args[0] is not ("read" or "write"))
    return Finish("usage", 2);
var (command, archivePath, member, file) = (args[0], args[1], args[2].Replace('\\', '/'), args[3]);
try
{
    var index = new Dictionary<string, (long Offset, long Length)>(StringComparer.OrdinalIgnoreCase);
    long indexOffset = 0;
    if (File.Exists(archivePath))
    {
        using var reader = new BinaryReader(File.OpenRead(archivePath), Encoding.UTF8);
        if (reader.BaseStream.Length < 16)
            return Finish("read_refused", 4);
        reader.BaseStream.Seek(-16, SeekOrigin.End);
        indexOffset = reader.ReadInt64();
        var count = reader.ReadUInt32();
        if (reader.ReadUInt32() != 131075)
            return Finish("read_refused", 4);
        reader.BaseStream.Position = indexOffset;
        for (var i = 0; i < count; i++)
            index[reader.ReadString()] = (reader.ReadInt64(), reader.ReadInt64());
    }

    if (command == "read")
    {
        if (!index.TryGetValue(member, out var entry))
            return Finish("not_found", 3);
        using var archive = File.OpenRead(archivePath);
        using var output = File.Create(file);
        archive.Position = entry.Offset;
        var buffer = new byte[1024 * 1024];
        for (var left = entry.Length; left > 0;)
        {
            var read = archive.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read <= 0)
                return Finish("read_refused", 4);
            output.Write(buffer, 0, read);
            left -= read;
        }
        return Finish("ok", 0);
    }

    // The new member's bytes go where the old index was; the old bytes of a replaced member stay
    // unused in the archive, as in the game's own format.
    using (var archive = new FileStream(archivePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
    using (var source = File.OpenRead(file))
    using (var writer = new BinaryWriter(archive, Encoding.UTF8))
    {
        archive.Position = indexOffset;
        index[member] = (indexOffset, source.Length);
        source.CopyTo(archive);
        var newIndexOffset = archive.Position;
        foreach (var (name, entry) in index)
        {
            writer.Write(name);
            writer.Write(entry.Offset);
            writer.Write(entry.Length);
        }
        writer.Write(newIndexOffset);
        writer.Write((uint)index.Count);
        writer.Write(131075u);
        archive.SetLength(archive.Position);
    }
    return Finish("ok", 0);
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(exception.Message);
    return Finish("io_failed", 5);
}

static int Finish(string outcome, int exitCode)
{
    Console.WriteLine(outcome);
    return exitCode;
}
