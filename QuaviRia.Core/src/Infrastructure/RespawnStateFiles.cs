/*
 * Renames legacy-prefixed state files and folders to their current names within the same parent
 * and returns the path callers should use. Links (reparse points) are never moved, followed or
 * merged into, and when both names exist the current one wins. I/O and permission errors are
 * swallowed, so migration is best effort and can leave legacy entries behind.
 */
namespace QuaviRia.Core.Infrastructure;

/// <summary>
/// Carries a Lumen install's local state (verified file index, repair markers,
/// pack bridge scratch space) into the Respawn installation.
/// </summary>
public static class RespawnStateFiles
{
    /// <summary>
    /// Returns the new path except when the move failed and only the legacy file still exists; in
    /// that case it returns the legacy path, so callers keep reading the old data rather than a
    /// missing file.
    /// </summary>
    public static string MigrateFile(string directory, string name, string legacyName)
    {
        var path = Path.Combine(directory, name);
        var legacyPath = Path.Combine(directory, legacyName);

        try
        {
            // File.Exists comes first because IsLink reads attributes and would throw on a missing
            // path; File.Exists is also false for a directory of that name.
            if (!File.Exists(legacyPath) || IsLink(legacyPath))
            {
                return path;
            }

            if (File.Exists(path))
            {
                // Clearing attributes lets a read-only legacy copy be deleted, while the existing
                // new file is kept as is.
                File.SetAttributes(legacyPath, FileAttributes.Normal);
                File.Delete(legacyPath);
            }
            else
            {
                File.Move(legacyPath, path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (!File.Exists(path) && File.Exists(legacyPath))
            {
                return legacyPath;
            }
        }

        return path;
    }

    /// <summary>
    /// Unlike MigrateFile, this always returns the new path, even after a failure or a partial
    /// merge, and it leaves the legacy folder untouched when the new path is a link.
    /// </summary>
    public static string MigrateFolder(string parent, string name, string legacyName)
    {
        var path = Path.Combine(parent, name);
        var legacyPath = Path.Combine(parent, legacyName);

        try
        {
            if (!Directory.Exists(legacyPath) || IsLink(legacyPath))
            {
                return path;
            }

            if (!Directory.Exists(path))
            {
                Directory.Move(legacyPath, path);
                return path;
            }

            if (!IsLink(path))
            {
                MergeInto(legacyPath, path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return path;
    }

    private static void MergeInto(string source, string destination)
    {
        // ToList snapshots the entries because the loop moves them out of source. An entry is
        // moved when its name is free at the target, a folder is merged into an existing real
        // folder, and anything else is left in source.
        foreach (var entry in Directory.EnumerateFileSystemEntries(source).ToList())
        {
            if (IsLink(entry))
            {
                continue;
            }

            var target = Path.Combine(destination, Path.GetFileName(entry));

            try
            {
                if (Directory.Exists(entry))
                {
                    if (!Directory.Exists(target) && !File.Exists(target))
                    {
                        Directory.Move(entry, target);
                    }
                    else if (Directory.Exists(target) && !IsLink(target))
                    {
                        MergeInto(entry, target);
                    }
                }
                else if (!File.Exists(target) && !Directory.Exists(target))
                {
                    File.Move(entry, target);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        try
        {
            // Source is deleted only when it is empty; for example, if both trees hold a.json, the
            // legacy a.json stays and so does its folder.
            if (!Directory.EnumerateFileSystemEntries(source).Any())
            {
                Directory.Delete(source);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
