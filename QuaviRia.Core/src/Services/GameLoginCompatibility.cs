/*
 * Decides whether a client executable and its login module match a pinned pair of SHA-256 hashes
 * for a locale. SupportsAsync filters pins by locale and executable file name and hashes the
 * executable once. For each pin whose executable hash matches, it hashes the named module beside
 * the executable, and any module match returns true.
 */
using System.IO;
using System.Security.Cryptography;

namespace QuaviRia.Core.Services;

public static class GameLoginCompatibility
{
    public static IReadOnlyList<GameLoginClientPin> CurrentClients => ReleasedClients;

    /// <summary>
    /// Each entry pairs a locale with an executable hash, a module file name and a module hash.
    /// Entries naming elementclient64.exe are the 64-bit variants; the others use the default
    /// executable name.
    /// </summary>
    public static IReadOnlyList<GameLoginClientPin> ReleasedClients { get; } =
    [
        new("en", "1804a5b6834f798d7b59c251617c4ce9246b582465055c756c15d8512bce3e80", "login531.dll", "532b89bd21a44753917e178a2620abde6621d97f38dd2ad83d566cccc0f3118d"),
        new("en", "eee910ef73f10087c60c089185a433934d16626f8b6434667267ff0c2b15db5a", "login531_64.dll", "ec1e274c5ddac8c095bd2e9058d8e1ece526028790a60abcef832a5ecada4c7e", "elementclient64.exe"),
        new("zh", "5b10d8bd19d00c871c8881a6ef271d9d45cc898f5b1d9708bacf72c37617dcf2", "login531.dll", "532b89bd21a44753917e178a2620abde6621d97f38dd2ad83d566cccc0f3118d"),
        new("zh", "624047fe6d4e3a2b942c01de43811e7488743d71edf7a1707ad896f694061c3f", "login531_64.dll", "ec1e274c5ddac8c095bd2e9058d8e1ece526028790a60abcef832a5ecada4c7e", "elementclient64.exe"),
        new("ru", "ec8bcc3dc2d208569e70dffa0e4b0418288b6a5692fe5341b028666a6a053866", "login531.dll", "532b89bd21a44753917e178a2620abde6621d97f38dd2ad83d566cccc0f3118d"),
        new("ru", "5c017c41e8af5f665c13b1d3343b7c09aed70a23674ba4d1a4cb3634a9401ac2", "login531_64.dll", "ec1e274c5ddac8c095bd2e9058d8e1ece526028790a60abcef832a5ecada4c7e", "elementclient64.exe"),
        new("vi", "07b00ae2b203c824dc153ff925676ad17749463ffdb5f48478ded7a619384e5b", "login531.dll", "532b89bd21a44753917e178a2620abde6621d97f38dd2ad83d566cccc0f3118d"),
        new("vi", "0b97fdf8631604afa6edf837e858868a5d7ed9a4608395d9771e652ac691a35f", "login531_64.dll", "ec1e274c5ddac8c095bd2e9058d8e1ece526028790a60abcef832a5ecada4c7e", "elementclient64.exe"),
    ];

    public static async Task<bool> SupportsAsync(
        string executable,
        string locale,
        IEnumerable<GameLoginClientPin> pins,
        CancellationToken cancellationToken = default)
    {
        string exeName = Path.GetFileName(executable);
        // The locale must match exactly, including case, while the executable is matched by file
        // name only, ignoring case.
        var candidates = pins.Where(p =>
            string.Equals(p.Locale, locale, StringComparison.Ordinal) &&
            string.Equals(p.ExecutableFileName, exeName, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (candidates.Length == 0) return false;
        try
        {
            await using var exe = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Convert.ToHexString yields upper-case hex, so pins are compared ignoring case.
            var exeHash = Convert.ToHexString(await SHA256.HashDataAsync(exe, cancellationToken));
            foreach (var pin in candidates.Where(p => string.Equals(exeHash, p.ExecutableSha256, StringComparison.OrdinalIgnoreCase)))
            {
                // Module names that are blank or contain any directory part are skipped, so only a
                // file beside the executable is ever read.
                if (string.IsNullOrWhiteSpace(pin.ModuleFileName) || pin.ModuleFileName != Path.GetFileName(pin.ModuleFileName)) continue;
                var module = Path.Combine(Path.GetDirectoryName(executable)!, pin.ModuleFileName);
                // A missing or unreadable module throws here, and the catch below ends the whole
                // check with false rather than trying the next pin. Cancellation is not caught and
                // propagates to the caller.
                await using var payload = new FileStream(module, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (Convert.ToHexString(await SHA256.HashDataAsync(payload, cancellationToken))
                    .Equals(pin.ModuleSha256, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }
}

public sealed record GameLoginClientPin(
    string Locale,
    string ExecutableSha256,
    string ModuleFileName,
    string ModuleSha256,
    string ExecutableFileName = "elementclient.exe");
