/*
 * Stores launcher presence sessions in one JSON file at LauncherRuntimePaths.PresenceSessionPath
 * and picks one back out for a game scope. Every public call rereads the whole file through
 * LoadDocumentAsync, which keeps only the records that ToSession accepts. SaveAsync merges the
 * incoming session into any stored one with the same key and rewrites the whole file. Keys combine
 * install root, server profile, locale, process name and username, and the same helpers normalize
 * them on load, on save and when keys are built, so equal scopes compare equal. The file may hold
 * a session list with an active key or one bare session, and both load into the same document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using Newtonsoft.Json;

namespace QuaviRia.Core.Services
{
    /// <summary>
    /// Holds no instance state: every member works through the file on disk, so separate instances
    /// see the same data.
    /// </summary>
    public sealed class LauncherPresenceSessionStore
    {
        /// <summary>
        /// In-memory form of the file, after records rejected by ToSession are dropped and the rest
        /// are normalized.
        /// </summary>
        private sealed class LauncherPresenceSessionsDocument
        {
            /// <summary>
            /// Key in BuildSessionKey form. It may name a session that is no longer present, and
            /// then the loaders fall back to ranking.
            /// </summary>
            public string? ActiveSessionKey { get; set; }
            public List<LauncherPresenceSession> Sessions { get; set; } = new();
        }

        /// <summary>
        /// On-disk shape of the list format, converted to and from the in-memory document by
        /// LoadDocumentAsync and SerializeDocument.
        /// </summary>
        private sealed class LauncherPresenceSessionsDocumentFile
        {
            public string? ActiveSessionKey { get; set; }
            public List<LauncherPresenceSessionDocument> Sessions { get; set; } = new();
        }

        /// <summary>
        /// One stored session record, and also the shape of a file that holds a single session at
        /// top level. The initializer defaults apply when a property is absent from the JSON,
        /// because the deserializer leaves unset properties as constructed.
        /// </summary>
        private sealed class LauncherPresenceSessionDocument
        {
            public string Username { get; set; } = string.Empty;
            public string AccessToken { get; set; } = string.Empty;
            public string BackendBaseUrl { get; set; } = string.Empty;
            public string? InstallRootPath { get; set; }
            public string ServerProfileCode { get; set; } = "classic";
            public string LocaleCode { get; set; } = "en";
            public string ProcessName { get; set; } = "elementclient";
            public string? CharacterName { get; set; }
            public string? CharacterFaction { get; set; }
            public string? CharacterAffinity { get; set; }
            public int? CharacterLevel { get; set; }
            public bool? CharacterAscended { get; set; }
            public int? CharacterLastRealm { get; set; }
            public DateTimeOffset? CharacterLastLoginAtUtc { get; set; }
            public DateTimeOffset UpdatedAtUtc { get; set; }
        }

        /// <summary>
        /// Returns the session the file marks active, else the most recently updated one, or null
        /// when no valid session is stored.
        /// </summary>
        public async Task<LauncherPresenceSession?> LoadAsync(CancellationToken cancellationToken = default)
        {
            var document = await LoadDocumentAsync(cancellationToken);
            if (document.Sessions.Count == 0)
                return null;

            if (!string.IsNullOrWhiteSpace(document.ActiveSessionKey))
            {
                // The key is rebuilt from each session and compared ignoring case, so a stored key
                // that differs only in case still matches.
                var activeSession = document.Sessions.FirstOrDefault(session =>
                    string.Equals(BuildSessionKey(session), document.ActiveSessionKey, StringComparison.OrdinalIgnoreCase));
                if (activeSession != null)
                    return activeSession;
            }

            // The newest UpdatedAtUtc wins. On a tie the later character login wins, and a missing
            // login ranks as the earliest possible time.
            return document.Sessions
                .OrderByDescending(session => session.UpdatedAtUtc)
                .ThenByDescending(session => session.CharacterLastLoginAtUtc ?? DateTimeOffset.MinValue)
                .FirstOrDefault();
        }

        /// <summary>
        /// Chooses the best session for a game scope plus an optional preferred character and
        /// realm. Returns null when no session shares at least the server profile and process name.
        /// </summary>
        public async Task<LauncherPresenceSession?> LoadAsync(
            string? installRootPath,
            string? serverProfileCode,
            string? localeCode,
            string? processName,
            string? preferredCharacterName = null,
            int? preferredRealm = null,
            CancellationToken cancellationToken = default)
        {
            var document = await LoadDocumentAsync(cancellationToken);
            if (document.Sessions.Count == 0)
                return null;

            // Arguments go through the same normalizers used on load and save, so a process
            // argument of "elementclient.exe" matches a stored "elementclient".
            var normalizedInstallRoot = NormalizeInstallRootPath(installRootPath);
            var normalizedServerProfileCode = NormalizeServerProfileCode(serverProfileCode);
            var normalizedLocaleCode = NormalizeLocaleCode(localeCode);
            var normalizedProcessName = NormalizeProcessName(processName);

            // Strict pass: same profile, locale and process, plus the same install root when one
            // is given.
            var diskScopedCandidates = document.Sessions
                .Where(session => ScopeMatches(
                    session,
                    normalizedInstallRoot,
                    normalizedServerProfileCode,
                    normalizedLocaleCode,
                    normalizedProcessName))
                .ToList();
            // Loose pass, used only when the strict one finds nothing: install root and locale are
            // ignored, and only profile and process must match.
            if (diskScopedCandidates.Count == 0)
            {
                diskScopedCandidates = document.Sessions
                    .Where(session => string.Equals(session.ServerProfileCode, normalizedServerProfileCode, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(session.ProcessName, normalizedProcessName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            if (diskScopedCandidates.Count == 0)
                return null;

            var normalizedCharacterName = NormalizeOptional(preferredCharacterName);
            // OrderByDescending sorts true before false, so each key pushes matching sessions up,
            // in this order: character name, realm, active key, latest login, latest update. A
            // null or blank preferred name, or a null realm, makes that key false for every
            // session, so it leaves the order unchanged.
            return diskScopedCandidates
                .OrderByDescending(session => !string.IsNullOrWhiteSpace(normalizedCharacterName)
                    && string.Equals(session.CharacterName, normalizedCharacterName, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(session => preferredRealm.HasValue && session.CharacterLastRealm == preferredRealm)
                .ThenByDescending(session => MatchesActiveKey(session, document.ActiveSessionKey))
                .ThenByDescending(session => session.CharacterLastLoginAtUtc ?? DateTimeOffset.MinValue)
                .ThenByDescending(session => session.UpdatedAtUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Inserts or merges the session and rewrites the whole file. When setActiveSession is
        /// true, the session's key also becomes the active key.
        /// </summary>
        public async Task SaveAsync(LauncherPresenceSession session, bool setActiveSession = false, CancellationToken cancellationToken = default)
        {
            // Falls back to LocalAppRoot if the configured path has no directory part.
            var directory = Path.GetDirectoryName(LauncherRuntimePaths.PresenceSessionPath) ?? LauncherRuntimePaths.LocalAppRoot;
            Directory.CreateDirectory(directory);

            // Works on a normalized copy, so the caller's object stays as passed and the key
            // matches keys rebuilt from loaded sessions.
            var normalizedSession = NormalizeSession(session);
            var document = await LoadDocumentAsync(cancellationToken);
            var sessionKey = BuildSessionKey(normalizedSession);
            // Keeps at most one entry per key: an existing match is replaced by a merge rather
            // than added again.
            var existingIndex = document.Sessions.FindIndex(existingSession =>
                string.Equals(BuildSessionKey(existingSession), sessionKey, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                document.Sessions[existingIndex] = MergeSessions(document.Sessions[existingIndex], normalizedSession);
            }
            else
            {
                document.Sessions.Add(normalizedSession);
            }

            // Without the flag the previous active key stays, even if it names another session.
            if (setActiveSession)
                document.ActiveSessionKey = sessionKey;

            var fileDocument = SerializeDocument(document);
            // Always writes the list format, so a file loaded as a single bare session becomes a
            // list on its first save.
            var json = JsonConvert.SerializeObject(fileDocument, Formatting.Indented);
            await File.WriteAllTextAsync(LauncherRuntimePaths.PresenceSessionPath, json, cancellationToken);
        }

        /// <summary>
        /// Removes the file, so every session and the active key go at once. The work is
        /// synchronous, and a completed task is returned.
        /// </summary>
        public Task ClearAsync(CancellationToken cancellationToken = default)
        {
            _ = cancellationToken;
            if (File.Exists(LauncherRuntimePaths.PresenceSessionPath))
                File.Delete(LauncherRuntimePaths.PresenceSessionPath);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns an empty document when the file is absent or blank, or when it holds no usable
        /// session.
        /// </summary>
        private async Task<LauncherPresenceSessionsDocument> LoadDocumentAsync(CancellationToken cancellationToken)
        {
            if (!File.Exists(LauncherRuntimePaths.PresenceSessionPath))
                return new LauncherPresenceSessionsDocument();

            var json = await File.ReadAllTextAsync(LauncherRuntimePaths.PresenceSessionPath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
                return new LauncherPresenceSessionsDocument();

            // Tries the list format first. Any list with at least one record takes this branch,
            // even if ToSession then rejects every record and the result is empty.
            var fileDocument = JsonConvert.DeserializeObject<LauncherPresenceSessionsDocumentFile>(json);
            if (fileDocument?.Sessions is { Count: > 0 })
            {
                return new LauncherPresenceSessionsDocument
                {
                    ActiveSessionKey = fileDocument.ActiveSessionKey,
                    Sessions = fileDocument.Sessions
                        .Select(ToSession)
                        .Where(session => session != null)
                        .Cast<LauncherPresenceSession>()
                        .ToList()
                };
            }

            // Otherwise the same text is read as one bare session. A list file with an empty
            // Sessions array also lands here: it yields a record with an empty Username, which
            // ToSession turns into an empty document.
            var document = JsonConvert.DeserializeObject<LauncherPresenceSessionDocument>(json);
            var session = ToSession(document);
            if (session == null)
                return new LauncherPresenceSessionsDocument();

            // A lone session is made active, so the parameterless LoadAsync returns it through the
            // active-key path.
            return new LauncherPresenceSessionsDocument
            {
                ActiveSessionKey = BuildSessionKey(session),
                Sessions = new List<LauncherPresenceSession> { session }
            };
        }

        /// <summary>
        /// Maps back to the on-disk shape and writes the active key unchanged.
        /// </summary>
        private static LauncherPresenceSessionsDocumentFile SerializeDocument(LauncherPresenceSessionsDocument document)
        {
            return new LauncherPresenceSessionsDocumentFile
            {
                ActiveSessionKey = document.ActiveSessionKey,
                Sessions = document.Sessions
                    .Select(SerializeSession)
                    .ToList()
            };
        }

        private static LauncherPresenceSessionDocument SerializeSession(LauncherPresenceSession session)
        {
            return new LauncherPresenceSessionDocument
            {
                Username = session.Username,
                AccessToken = session.AccessToken,
                BackendBaseUrl = session.BackendBaseUrl,
                InstallRootPath = session.InstallRootPath,
                ServerProfileCode = session.ServerProfileCode,
                LocaleCode = session.LocaleCode,
                ProcessName = session.ProcessName,
                CharacterName = session.CharacterName,
                CharacterFaction = session.CharacterFaction,
                CharacterAffinity = session.CharacterAffinity,
                CharacterLevel = session.CharacterLevel,
                CharacterAscended = session.CharacterAscended,
                CharacterLastRealm = session.CharacterLastRealm,
                CharacterLastLoginAtUtc = session.CharacterLastLoginAtUtc,
                UpdatedAtUtc = session.UpdatedAtUtc
            };
        }

        /// <summary>
        /// Rejects a record when Username, AccessToken or BackendBaseUrl is null or whitespace.
        /// Username and BackendBaseUrl are trimmed, AccessToken is kept exactly as stored, and
        /// scope fields are normalized so keys match those built on save.
        /// </summary>
        private static LauncherPresenceSession? ToSession(LauncherPresenceSessionDocument? document)
        {
            if (document == null
                || string.IsNullOrWhiteSpace(document.Username)
                || string.IsNullOrWhiteSpace(document.AccessToken)
                || string.IsNullOrWhiteSpace(document.BackendBaseUrl))
            {
                return null;
            }

            return new LauncherPresenceSession
            {
                Username = document.Username.Trim(),
                AccessToken = document.AccessToken,
                BackendBaseUrl = document.BackendBaseUrl.Trim(),
                InstallRootPath = NormalizeInstallRootPath(document.InstallRootPath),
                ServerProfileCode = NormalizeServerProfileCode(document.ServerProfileCode),
                LocaleCode = NormalizeLocaleCode(document.LocaleCode),
                ProcessName = NormalizeProcessName(document.ProcessName),
                CharacterName = NormalizeOptional(document.CharacterName),
                CharacterFaction = NormalizeOptional(document.CharacterFaction),
                CharacterAffinity = NormalizeOptional(document.CharacterAffinity),
                CharacterLevel = document.CharacterLevel,
                CharacterAscended = document.CharacterAscended,
                CharacterLastRealm = document.CharacterLastRealm,
                CharacterLastLoginAtUtc = document.CharacterLastLoginAtUtc,
                UpdatedAtUtc = document.UpdatedAtUtc
            };
        }

        /// <summary>
        /// Builds a new session with the same normalization as ToSession, but without its validity
        /// checks.
        /// </summary>
        private static LauncherPresenceSession NormalizeSession(LauncherPresenceSession session)
        {
            return new LauncherPresenceSession
            {
                Username = session.Username.Trim(),
                AccessToken = session.AccessToken,
                BackendBaseUrl = session.BackendBaseUrl.Trim(),
                InstallRootPath = NormalizeInstallRootPath(session.InstallRootPath),
                ServerProfileCode = NormalizeServerProfileCode(session.ServerProfileCode),
                LocaleCode = NormalizeLocaleCode(session.LocaleCode),
                ProcessName = NormalizeProcessName(session.ProcessName),
                CharacterName = NormalizeOptional(session.CharacterName),
                CharacterFaction = NormalizeOptional(session.CharacterFaction),
                CharacterAffinity = NormalizeOptional(session.CharacterAffinity),
                CharacterLevel = session.CharacterLevel,
                CharacterAscended = session.CharacterAscended,
                CharacterLastRealm = session.CharacterLastRealm,
                CharacterLastLoginAtUtc = session.CharacterLastLoginAtUtc,
                UpdatedAtUtc = session.UpdatedAtUtc
            };
        }

        /// <summary>
        /// Scope, credentials and UpdatedAtUtc come from the incoming session, while each character
        /// field keeps the stored value when the incoming one is null. NormalizeOptional maps blank
        /// text to null, so saving with an empty character name keeps the stored name.
        /// </summary>
        private static LauncherPresenceSession MergeSessions(LauncherPresenceSession existingSession, LauncherPresenceSession incomingSession)
        {
            return new LauncherPresenceSession
            {
                Username = incomingSession.Username,
                AccessToken = incomingSession.AccessToken,
                BackendBaseUrl = incomingSession.BackendBaseUrl,
                InstallRootPath = incomingSession.InstallRootPath,
                ServerProfileCode = incomingSession.ServerProfileCode,
                LocaleCode = incomingSession.LocaleCode,
                ProcessName = incomingSession.ProcessName,
                CharacterName = incomingSession.CharacterName ?? existingSession.CharacterName,
                CharacterFaction = incomingSession.CharacterFaction ?? existingSession.CharacterFaction,
                CharacterAffinity = incomingSession.CharacterAffinity ?? existingSession.CharacterAffinity,
                CharacterLevel = incomingSession.CharacterLevel ?? existingSession.CharacterLevel,
                CharacterAscended = incomingSession.CharacterAscended ?? existingSession.CharacterAscended,
                CharacterLastRealm = incomingSession.CharacterLastRealm ?? existingSession.CharacterLastRealm,
                CharacterLastLoginAtUtc = incomingSession.CharacterLastLoginAtUtc ?? existingSession.CharacterLastLoginAtUtc,
                UpdatedAtUtc = incomingSession.UpdatedAtUtc
            };
        }

        /// <summary>
        /// A null or blank install root matches any stored root. Otherwise the roots must be equal
        /// ignoring case, and so must profile, locale and process.
        /// </summary>
        private static bool ScopeMatches(
            LauncherPresenceSession session,
            string? normalizedInstallRoot,
            string normalizedServerProfileCode,
            string normalizedLocaleCode,
            string normalizedProcessName)
        {
            if (!string.IsNullOrWhiteSpace(normalizedInstallRoot)
                && !string.Equals(session.InstallRootPath, normalizedInstallRoot, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(session.ServerProfileCode, normalizedServerProfileCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(session.LocaleCode, normalizedLocaleCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(session.ProcessName, normalizedProcessName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts the active key in two forms: the plain session key, or that key followed by "|"
        /// and the trimmed character name. A blank active key matches nothing.
        /// </summary>
        private static bool MatchesActiveKey(LauncherPresenceSession session, string? activeSessionKey)
        {
            if (string.IsNullOrWhiteSpace(activeSessionKey))
                return false;

            var baseKey = BuildSessionKey(session);
            return string.Equals(baseKey, activeSessionKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    string.Join("|", new[]
                    {
                        baseKey,
                        NormalizeOptional(session.CharacterName) ?? string.Empty
                    }),
                    activeSessionKey,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins install root, profile, locale, process and username with "|". With no install
        /// root, profile "High-Rate", process "Game.exe" and username " user1 ", the key is
        /// "|rush|&lt;locale&gt;|Game|user1", where &lt;locale&gt; is whatever the locale
        /// normalizer returns. The character name is not part of the key, so characters of one
        /// account in one scope share an entry.
        /// </summary>
        private static string BuildSessionKey(LauncherPresenceSession session)
        {
            return string.Join(
                "|",
                NormalizeInstallRootPath(session.InstallRootPath) ?? string.Empty,
                NormalizeServerProfileCode(session.ServerProfileCode),
                NormalizeLocaleCode(session.LocaleCode),
                NormalizeProcessName(session.ProcessName),
                NormalizeOptional(session.Username) ?? string.Empty);
        }

        /// <summary>
        /// Trims the input, then maps it to one of three codes. "main" stays "main"; rush, highrate
        /// and high-rate in any case give "rush"; anything else, including null or blank, gives
        /// "classic". For example, " HighRate " gives "rush".
        /// </summary>
        private static string NormalizeServerProfileCode(string? serverProfileCode)
        {
            var normalized = serverProfileCode?.Trim();
            if (string.Equals(normalized, "main", StringComparison.OrdinalIgnoreCase))
                return "main";
            if (string.Equals(normalized, "rush", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "highrate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "high-rate", StringComparison.OrdinalIgnoreCase))
                return "rush";
            return "classic";
        }

        private static string NormalizeLocaleCode(string? localeCode)
        {
            // Hands off to one shared rule, so stored and queried locales normalize alike.
            return RespawnBrand.NormalizeClientLocale(localeCode);
        }

        private static string NormalizeProcessName(string? processName)
        {
            // Drops any directory and extension, so "C:\Games\elementclient.exe" and
            // "elementclient" both give "elementclient". A null or blank name falls back to
            // "elementclient" as well.
            var normalized = Path.GetFileNameWithoutExtension(processName?.Trim());
            return string.IsNullOrWhiteSpace(normalized) ? "elementclient" : normalized;
        }

        /// <summary>
        /// Returns null for null or blank input; otherwise the absolute path, resolved against the
        /// current directory when the input is relative.
        /// </summary>
        private static string? NormalizeInstallRootPath(string? installRootPath)
        {
            if (string.IsNullOrWhiteSpace(installRootPath))
                return null;

            try
            {
                return Path.GetFullPath(installRootPath.Trim());
            }
            catch
            {
                // Path.GetFullPath throws on malformed paths, and then the trimmed text is kept so
                // the value can still be compared.
                return installRootPath.Trim();
            }
        }

        /// <summary>
        /// Blank or whitespace becomes null, so the ?? fallbacks in MergeSessions and
        /// BuildSessionKey treat it as missing.
        /// </summary>
        private static string? NormalizeOptional(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
