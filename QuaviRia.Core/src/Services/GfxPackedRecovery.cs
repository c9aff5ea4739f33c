/*
 * Immutable data records that pair a member name or path with hash strings and, for the models
 * rebuild records, a byte size; they hold no logic of their own.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using QuaviRia.Core.Models;

namespace QuaviRia.Core.Services;

public sealed record PreparedGfxRecovery(string Path, string Hash, string BeforeHash);

public sealed record MissingGfxMember(string Member, string SourcePath, string Hash);

public sealed record ModelsRebuildMember(
    string Member,
    string SourcePath,
    string Hash,
    long Size);

public sealed record PreparedModelsRebuild(string Path, string Hash, long Size);
