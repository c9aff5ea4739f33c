/*
 * Two independent static helpers with no shared state. One checks an archive's length and final
 * four bytes, opened read-only with reparse points refused, to decide whether new members fit in
 * place. The other maps a relative path under element to one of six archive families and records
 * that family in diagnostic metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

internal static class PackedArchiveWriteCapacity
{
    /// <summary>
    /// True when the archive cannot take the given members in place: it is missing, its footer is
    /// not the current signature (131075), or its 32-bit offsets would overflow. Unknown sizes
    /// count as zero.
    /// </summary>
    public static bool NeedsRebase(string archivePath, IEnumerable<long?> sizes)
    {
        if (!File.Exists(archivePath))
            return true;
        // Open throws IOException for a reparse point, and NeedsRebase lets it propagate instead
        // of returning true.
        using var archive = Open(archivePath);
        if (archive.Length < 8)
            return true;
        archive.Seek(-4, SeekOrigin.End);
        Span<byte> signature = stackalloc byte[4];
        archive.ReadExactly(signature);
        // Because || short-circuits, the sizes are summed only when the signature matches. For
        // example, a 4,294,000,000-byte archive plus 1,000,000 bytes of members gives
        // 4,295,000,000, which is above 4,294,967,295, so the result is true.
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(signature) != 131075
            || archive.Length + sizes.Sum(size => size ?? 0) > uint.MaxValue;
    }

    private static FileStream Open(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Archive capacity check cannot follow a reparse point.");
        return new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
    }
}

public static class PackedDiagnosticClassification
{
    private static readonly string[] Families =
        { "configs", "interfaces", "surfaces", "models", "gfx", "sfx" };

    public static string? ArchiveFamily(string? relativePath)
    {
        if (relativePath is null || relativePath.Length is <= 0 or > 4096)
            return null;
        foreach (var symbol in relativePath)
        {
            if (char.IsControl(symbol) ||
                symbol is '#' or '%' or ':' or '?')
                return null;
        }
        // A trailing or doubled separator leaves an empty segment, which the loop below rejects.
        var parts = relativePath.Replace('\\', '/').Split('/');
        if (parts.Length < 2 ||
            !parts[0].Equals("element", StringComparison.OrdinalIgnoreCase))
            return null;
        foreach (var part in parts)
        {
            if (part.Length == 0 || part is "." or ".." || part != part.Trim())
                return null;
        }
        // With three or more segments the folder decides, so element/gfx/a.dds gives gfx. With
        // exactly two, the .pck or .pkx file decides, so element/models.pkx gives models and
        // element/gfx gives null.
        foreach (var family in Families)
        {
            if (parts.Length >= 3 &&
                parts[1].Equals(family, StringComparison.OrdinalIgnoreCase))
                return family;
            if (parts.Length == 2 &&
                (parts[1].Equals(family + ".pck", StringComparison.OrdinalIgnoreCase) ||
                 parts[1].Equals(family + ".pkx", StringComparison.OrdinalIgnoreCase)))
                return family;
        }
        return null;
    }

    public static void AddArchiveFamily(IDictionary<string, string> metadata, Exception error)
    {
        // Clear both packed keys first so an empty/unsafe member path
        // cannot leave stale structural metadata attached to diagnostics.
        metadata.Remove("packedMember");
        metadata.Remove("packedCategory");
        // Only this exception type restores packedCategory. packedMember is never set here, so it
        // is always absent after the call.
        if (error is PackedPatchVerificationException proof)
        {
            var family = ArchiveFamily(proof.RelativePath);
            if (family is not null)
                metadata["packedCategory"] = family;
        }
    }
}
