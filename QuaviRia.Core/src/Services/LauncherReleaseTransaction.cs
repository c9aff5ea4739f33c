/*
 * Copies a staged set of files into an installation and keeps a journal that lets the copy be
 * undone. For each file, Apply backs up any existing target into a journal folder, records the
 * entry and persists the journal before overwriting the target. A process that stops midway
 * therefore leaves a journal, which RecoverPending replays through Rollback. Rollback restores or
 * deletes targets in reverse order and then deletes the journal, as Complete alone does, after
 * which RecoverPending does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services;

public sealed class LauncherReleaseFile
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
}

public sealed class LauncherInstallTransaction
{
    private readonly string root;
    private readonly string journalRoot;
    private readonly string journalPath;
    /// <summary>
    /// Changes applied by this instance, in order. The journal file mirrors this list after each
    /// Persist.
    /// </summary>
    private readonly List<Entry> entries = new();

    public sealed class Entry
    {
        public string Path { get; set; } = "";
        public string Backup { get; set; } = "";
        public bool Existed { get; set; }
    }

    /// <summary>
    /// The root is made absolute, and the constructor throws when the journal folder exists as a
    /// link.
    /// </summary>
    public LauncherInstallTransaction(string installationRoot)
    {
        root = Path.GetFullPath(installationRoot);
        LauncherFileRelease.ResolvePath(root, "Respawn.exe");
        journalRoot = QuaviRia.Core.Infrastructure.RespawnStateFiles.MigrateFolder(root, ".respawn-update", ".lumen-update");
        if (Directory.Exists(journalRoot)
            && (File.GetAttributes(journalRoot) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Update journal must not be a link.");
        journalPath = Path.Combine(journalRoot, "pending.json");
    }

    public void RecoverPending()
    {
        if (!File.Exists(journalPath)) return;
        // A journal that deserializes to null is rejected rather than treated as empty.
        entries.AddRange(JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(journalPath))
            ?? throw new InvalidDataException("Invalid pending update journal."));
        Rollback();
        entries.Clear();
    }

    public void Apply(string stagingRoot)
    {
        Directory.CreateDirectory(journalRoot);
        // Each file is fully handled (back up, journal, copy) before the next, so only the last
        // journal entry can refer to a target that may be partly written.
        foreach (var source in Directory.EnumerateFiles(stagingRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(stagingRoot, source).Replace('\\', '/');
            var target = ResolveTarget(relative);
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Staged file is a link.");
            var entry = new Entry
            {
                Path = relative,
                Existed = File.Exists(target),
                Backup = Guid.NewGuid().ToString("N") + ".bak"
            };
            if (entry.Existed)
                using (var input = File.OpenRead(target))
                using (var output = new FileStream(Path.Combine(journalRoot, entry.Backup), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                }
            entries.Add(entry);
            // Written before the copy, so a stop during the copy still leaves this file's entry in
            // the journal.
            Persist();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyWithRetry(source, target);
        }
    }

    private static void CopyWithRetry(string source, string destination)
    {
        // Retries only on IOException, up to 40 attempts 250 ms apart (about 10 seconds of
        // waiting). The 40th failure propagates.
        for (var attempt = 1; ; attempt++)
        {
            try { File.Copy(source, destination, true); break; }
            catch (IOException) when (attempt < 40) { System.Threading.Thread.Sleep(250); }
        }
    }

    public void Rollback()
    {
        foreach (var entry in Enumerable.Reverse(entries))
        {
            var target = ResolveTarget(entry.Path);
            // Accepts only backup names of the exact form Apply generates; anything else read from
            // the journal throws before any file is touched for that entry.
            if (entry.Backup.Length != 36 || !entry.Backup.EndsWith(".bak")
                || !Guid.TryParseExact(entry.Backup[..32], "N", out _))
                throw new InvalidDataException("Unsafe update backup reference.");
            // Files that existed get their backup copied back, and files that Apply created are
            // deleted.
            if (entry.Existed)
                CopyWithRetry(Path.Combine(journalRoot, entry.Backup), target);
            else if (File.Exists(target))
                File.Delete(target);
        }
        // The journal is removed only after all entries are undone, so an exception partway leaves
        // it in place for another attempt.
        Complete();
    }

    public void Complete()
    {
        if (File.Exists(journalPath)) File.Delete(journalPath);
    }

    private string ResolveTarget(string relative)
    {
        // The release index is placed directly under the root without going through
        // LauncherFileRelease.ResolvePath, and an existing file there that is a link is refused.
        if (relative == ".respawn-release.json")
        {
            var file = Path.Combine(root, relative);
            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Release index must not be a link.");
            return file;
        }
        return LauncherFileRelease.ResolvePath(root, relative);
    }

    private void Persist()
    {
        // The list is written to a temporary file, flushed to disk and then moved over the journal
        // in one step.
        var temporary = journalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(JsonConvert.SerializeObject(entries));
            writer.Flush();
            stream.Flush(true);
        }
        File.Move(temporary, journalPath, true);
    }
}
