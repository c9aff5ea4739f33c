/*
 * Runs a console helper that keeps a Discord Rich Presence status in step with a game client
 * process. Main parses the options, loads a launcher session and resolves a game install once. It
 * then loops: it checks that the parent launcher is still alive, makes sure an RPC client is
 * connected, captures a snapshot of the game process, works out the active character and pushes a
 * presence, waiting Interval between passes. Static fields carry state from one pass to the next:
 * the tracked game process and its start time for the elapsed timer, the cached character and when
 * it was fetched, and a Discord process signature with a reconnect flag that event handlers and
 * failures set and a successful connection clears.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DiscordRPC;
using Button = DiscordRPC.Button;
using DiscordClient = DiscordRPC.DiscordRpcClient;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.Presence;

internal static class Program
{
    /// <summary>
    /// Minimum age of the cached character before ResolveCharacterAsync asks the backend again.
    /// With the default 10 s interval, a fetch at 0 s is still fresh at 10 s and refetched at 20 s,
    /// so roughly every second pass goes to the backend.
    /// </summary>
    private static readonly TimeSpan CharacterRefreshInterval = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Process id that the elapsed-game timer belongs to; a different id in the snapshot restarts
    /// the timer.
    /// </summary>
    private static int? _trackedGameProcessId;
    private static DateTimeOffset? _trackedGameStartedAtUtc;
    /// <summary>
    /// Time the cached character was last accepted from the backend or the saved session; cleared
    /// while the game is not running, so the next launch always does a fresh lookup.
    /// </summary>
    private static DateTimeOffset? _lastCharacterResolvedAtUtc;
    private static ClassicRoleSummary? _cachedCharacterRole;
    /// <summary>
    /// Sorted signature of the Discord desktop processes seen on the previous pass, or null when
    /// none ran.
    /// </summary>
    private static string? _lastDiscordProcessSignature;
    /// <summary>
    /// Written both by the main loop and by the RPC client's event callbacks, hence volatile; it
    /// starts true so the first pass builds a client.
    /// </summary>
    private static volatile bool _discordReconnectRequested = true;

    public static async Task<int> Main(string[] args)
    {
        var options = PresenceOptions.Parse(args);
        // Without a client id nothing can connect, so the helper exits with code 2 before touching
        // the session or processes.
        if (string.IsNullOrWhiteSpace(options.ClientId))
        {
            Console.WriteLine("Discord client id missing. Pass --clientId <id> or configure it in launcher settings.");
            return 2;
        }

        using var shutdown = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Cancelling the key press keeps the process alive, so Ctrl+C ends the loop through
            // the token and the finally block still clears the presence.
            eventArgs.Cancel = true;
            shutdown.Cancel();
        };

        var discoveryService = new GameDiscoveryService();
        var snapshotService = new PresenceSnapshotService();
        var sessionStore = new LauncherPresenceSessionStore();
        var apiService = new ClassicApiService(readOnlyPreview: false);
        // This first load passes no character name or realm; its result only supplies install
        // path, process name, server profile and locale for discovery.
        var session = await sessionStore.LoadAsync(
            options.GameRoot,
            options.ServerProfileCode,
            options.LocaleCode,
            options.ProcessName,
            cancellationToken: shutdown.Token);
        // The install is resolved once for the whole run and may be null; the snapshot service
        // then receives null on every pass.
        var install = await ResolveInstallAsync(discoveryService, options, session, shutdown.Token);
        DiscordClient? client = null;

        Console.WriteLine("Discord Rich Presence helper started.");
        Console.WriteLine("Watching process: " + options.ProcessName);
        if (install is not null)
        {
            Console.WriteLine("Resolved game root: " + install.RootPath);
        }

        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                // A ParentProcessId of 0, from a missing or unparsable --parentPid, turns this
                // check off.
                if (options.ParentProcessId > 0 && IsParentProcessExited(options.ParentProcessId))
                {
                    Console.WriteLine("Launcher process exited. Stopping presence helper.");
                    break;
                }

                // The result can be null when Discord is not reachable; the pass still captures
                // the snapshot and resolves the character so the caches stay current, and the
                // connection is retried on the next pass.
                client = EnsureRpcClient(client, options);

                var snapshot = await snapshotService.CaptureAsync(install, options.ProcessName, shutdown.Token);
                var resolvedCharacter = await ResolveCharacterAsync(snapshot, options, sessionStore, apiService, shutdown.Token);
                if (client is not null)
                {
                    ApplyPresence(client, snapshot, options, resolvedCharacter);
                }

                // With --once, a single pass runs and the helper exits.
                if (options.Once)
                {
                    break;
                }

                // Ctrl+C makes this delay throw OperationCanceledException, which the empty catch
                // below absorbs.
                await Task.Delay(options.Interval, shutdown.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path, including the break on parent exit, so the status is
            // cleared before the client is disposed.
            DisposeRpcClient(client, clearPresence: true);
        }

        return 0;
    }

    /// <summary>
    /// Command-line values take precedence over the session's. The method first looks for an
    /// install whose root equals the preferred path, then for one whose client executable name
    /// matches the process name, ignoring extensions and case, so "elementclient" matches a path
    /// ending in "elementclient.exe". If neither matches, it returns null even when discovery found
    /// installs.
    /// </summary>
    private static async Task<GameInstallInfo?> ResolveInstallAsync(
        GameDiscoveryService discoveryService,
        PresenceOptions options,
        LauncherPresenceSession? session,
        CancellationToken cancellationToken)
    {
        var preferredPath = !string.IsNullOrWhiteSpace(options.GameRoot)
            ? options.GameRoot
            : session?.InstallRootPath;
        var processName = !string.IsNullOrWhiteSpace(options.ProcessName)
            ? options.ProcessName
            : session?.ProcessName;

        var installs = await discoveryService.DiscoverAsync(
            preferredPath,
            serverProfileCode: session?.ServerProfileCode,
            localeCode: session?.LocaleCode,
            primaryLocaleCode: session?.LocaleCode,
            cancellationToken: cancellationToken);
        if (installs.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(preferredPath))
        {
            // The preferred path is normalized first and then compared with each RootPath without
            // regard to case.
            var normalized = discoveryService.NormalizeGameRoot(preferredPath);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                var exact = installs.FirstOrDefault(install =>
                    string.Equals(install.RootPath, normalized, StringComparison.OrdinalIgnoreCase));
                if (exact is not null)
                {
                    return exact;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(processName))
        {
            var byProcessName = installs.FirstOrDefault(install =>
                string.Equals(
                    Path.GetFileNameWithoutExtension(install.ElementClientPath),
                    Path.GetFileNameWithoutExtension(processName),
                    StringComparison.OrdinalIgnoreCase));
            if (byProcessName is not null)
            {
                return byProcessName;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds one of two presences: an idle launcher status when the game is not running, or an
    /// in-game status built from the character and the snapshot. Any exception sets the reconnect
    /// flag, so the next EnsureRpcClient rebuilds the client and the loop keeps going.
    /// </summary>
    private static void ApplyPresence(
        DiscordClient client,
        PresenceSnapshot snapshot,
        PresenceOptions options,
        ClassicRoleSummary? resolvedCharacter)
    {
        try
        {
            if (!snapshot.IsGameRunning)
            {
                // Dropping the cached character while idle forces a fresh backend lookup for the
                // next game session.
                _cachedCharacterRole = null;
                _lastCharacterResolvedAtUtc = null;
                client.SetPresence(new RichPresence
                {
                    Details = "Sitting idle in " + options.LauncherTitle,
                    State = "Ready to launch a realm",
                    Timestamps = BuildElapsedTimestamps(options.LauncherStartedAtUtc),
                    Assets = new Assets
                    {
                        LargeImageKey = options.LargeImageKey,
                        LargeImageText = options.LauncherTitle,
                        SmallImageKey = options.SmallImageKey,
                        SmallImageText = string.IsNullOrWhiteSpace(options.SmallImageText)
                            ? options.LauncherTitle
                            : options.SmallImageText
                    },
                    Buttons = BuildButtons(options)
                });
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Waiting for {options.ProcessName}.exe");
                return;
            }

            // A whitespace-only name counts as no name.
            var normalizedCharacterName = string.IsNullOrWhiteSpace(resolvedCharacter?.Name)
                ? null
                : resolvedCharacter!.Name;

            // For a character named Aria at level 80, not ascended, with faction Vim, details are
            // "Aria | Lv 80 Vim". With a name but no faction they are "Aria | " plus the game
            // title, and with no name they are "Playing " plus the game title.
            var details = !string.IsNullOrWhiteSpace(normalizedCharacterName)
                ? (!string.IsNullOrWhiteSpace(resolvedCharacter?.Faction)
                    ? $"{normalizedCharacterName} | {FormatRoleLevel(resolvedCharacter)} {resolvedCharacter!.Faction}".Trim()
                    : normalizedCharacterName + " | " + options.GameTitle)
                : "Playing " + options.GameTitle;
            // State parts are added in a fixed order, level and faction, then affinity, realm and
            // server, and joined with " | ", for example "Lv 80 Vim | Realm 3 | Main". If no part
            // is present, the state is "In game".
            var state = new List<string>();
            if (!string.IsNullOrWhiteSpace(resolvedCharacter?.Faction))
            {
                state.Add((FormatRoleLevel(resolvedCharacter) + " " + resolvedCharacter!.Faction).Trim());
            }

            if (!string.IsNullOrWhiteSpace(resolvedCharacter?.Affinity))
            {
                state.Add(resolvedCharacter!.Affinity.Trim());
            }

            if (!string.IsNullOrWhiteSpace(snapshot.RealmName))
            {
                state.Add(snapshot.RealmName);
            }

            if (!string.IsNullOrWhiteSpace(snapshot.ServerName))
            {
                state.Add(snapshot.ServerName);
            }

            var playState = state.Count > 0 ? string.Join(" | ", state) : "In game";
            // The in-game timer counts from the game process start, not from the launcher start
            // that the idle presence uses.
            var gameStartedAtUtc = ResolveTrackedGameStartedAtUtc(snapshot);

            client.SetPresence(new RichPresence
            {
                Details = details,
                State = playState,
                Timestamps = BuildElapsedTimestamps(gameStartedAtUtc),
                Assets = new Assets
                {
                    LargeImageKey = options.LargeImageKey,
                    LargeImageText = options.GameTitle,
                    SmallImageKey = ResolveSmallImageKey(resolvedCharacter, options),
                    SmallImageText = ResolveSmallImageText(resolvedCharacter, options, playState)
                },
                Buttons = BuildButtons(options)
            });

            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Presence updated -> {details} / {playState}");
        }
        catch (Exception exception)
        {
            // A failed SetPresence usually means the connection is broken, so the next pass
            // replaces the client instead of reusing it.
            _discordReconnectRequested = true;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Presence update failed. Reconnect scheduled. {exception.Message}");
        }
    }

    /// <summary>
    /// Any change in the set of running Discord processes (start, restart or exit) marks a
    /// reconnect. The current client is reused only while it is undisposed, initialized and no
    /// reconnect is pending. Otherwise it is disposed without clearing the presence and a new one
    /// is built and initialized, or null is returned so the caller retries on the next pass.
    /// </summary>
    private static DiscordClient? EnsureRpcClient(DiscordClient? currentClient, PresenceOptions options)
    {
        var discordProcessSignature = CaptureDiscordProcessSignature();
        if (!string.Equals(_lastDiscordProcessSignature, discordProcessSignature, StringComparison.Ordinal))
        {
            // Only a change where at least one side names a process requests a reconnect and logs
            // it.
            if (!string.IsNullOrWhiteSpace(_lastDiscordProcessSignature) || !string.IsNullOrWhiteSpace(discordProcessSignature))
            {
                _discordReconnectRequested = true;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord desktop process changed. Reconnecting Rich Presence.");
            }

            _lastDiscordProcessSignature = discordProcessSignature;
        }

        if (currentClient is not null && !currentClient.IsDisposed && currentClient.IsInitialized && !_discordReconnectRequested)
        {
            return currentClient;
        }

        DisposeRpcClient(currentClient, clearPresence: false);

        try
        {
            // Turning SkipIdenticalPresence off makes the library send every SetPresence, even one
            // equal to the previous one, so the status is restored after a reconnect.
            var client = new DiscordClient(options.ClientId.Trim())
            {
                SkipIdenticalPresence = false
            };
            // Ready and connection-established clear the reconnect flag; failure, close and error
            // set it. EnsureRpcClient reads the flag on the next pass.
            client.OnReady += (_, message) =>
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord RPC ready for {message.User?.Username ?? "unknown user"}.");
                _discordReconnectRequested = false;
            };
            client.OnConnectionEstablished += (_, _) =>
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord RPC connection established.");
                _discordReconnectRequested = false;
            };
            client.OnConnectionFailed += (_, _) =>
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord RPC connection failed.");
                _discordReconnectRequested = true;
            };
            client.OnClose += (_, message) =>
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord RPC closed ({message.Code}).");
                _discordReconnectRequested = true;
            };
            client.OnError += (_, message) =>
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord RPC error {message.Code}: {message.Message}");
                _discordReconnectRequested = true;
            };

            // A false return means no connection attempt is running, so the client is disposed and
            // null returned; Main carries on without presence until the next pass.
            if (!client.Initialize())
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Discord RPC initialize returned false. Retrying later.");
                DisposeRpcClient(client, clearPresence: false);
                return null;
            }

            // Cleared here because Initialize succeeded; the handlers above can set it again
            // later.
            _discordReconnectRequested = false;
            return client;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] Failed to initialize Discord RPC client: {exception.Message}");
            _discordReconnectRequested = true;
            return null;
        }
    }

    /// <summary>
    /// The two separate try blocks let Dispose run even when ClearPresence throws. Exceptions are
    /// swallowed because this runs on shutdown and reconnect paths, where a dead connection is
    /// expected.
    /// </summary>
    private static void DisposeRpcClient(DiscordClient? client, bool clearPresence)
    {
        if (client is null)
        {
            return;
        }

        try
        {
            if (!client.IsDisposed && clearPresence)
            {
                client.ClearPresence();
            }
        }
        catch
        {
        }

        try
        {
            if (!client.IsDisposed)
            {
                client.Dispose();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each Discord process contributes "Name:Id:StartUtc". The start time makes a restarted
    /// process produce a new signature even if its id is reused. Processes whose details cannot be
    /// read are skipped, and every Process object is disposed.
    /// </summary>
    private static string? CaptureDiscordProcessSignature()
    {
        var discordProcessNames = new[] { "Discord", "DiscordPTB", "DiscordCanary" };
        var signatures = new List<string>();

        foreach (var discordProcessName in discordProcessNames)
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(discordProcessName))
            {
                try
                {
                    signatures.Add($"{process.ProcessName}:{process.Id}:{process.StartTime.ToUniversalTime():O}");
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        if (signatures.Count == 0)
        {
            return null;
        }

        // Sorting keeps the signature independent of enumeration order, so the same processes
        // never look like a change.
        signatures.Sort(StringComparer.Ordinal);
        return string.Join("|", signatures);
    }

    /// <summary>
    /// Keeps the start time fixed across passes for the same game process id and resets it when the
    /// id changes or the game stops. If the snapshot has no start time, the first time the process
    /// is seen becomes its start.
    /// </summary>
    private static DateTimeOffset? ResolveTrackedGameStartedAtUtc(PresenceSnapshot snapshot)
    {
        if (!snapshot.IsGameRunning || snapshot.ProcessId is null)
        {
            _trackedGameProcessId = null;
            _trackedGameStartedAtUtc = null;
            return null;
        }

        if (_trackedGameProcessId != snapshot.ProcessId || _trackedGameStartedAtUtc is null)
        {
            _trackedGameProcessId = snapshot.ProcessId;
            _trackedGameStartedAtUtc = snapshot.StartedAt is null
                ? DateTimeOffset.UtcNow
                : new DateTimeOffset(snapshot.StartedAt.Value.ToUniversalTime());
        }

        return _trackedGameStartedAtUtc;
    }

    /// <summary>
    /// Returns null, meaning no timer, when there is no start time. A start time in the future is
    /// clamped to now so the elapsed time shown never goes negative.
    /// </summary>
    private static Timestamps? BuildElapsedTimestamps(DateTimeOffset? startedAtUtc)
    {
        if (startedAtUtc is null)
        {
            return null;
        }

        var safeStartedAtUtc = startedAtUtc.Value.ToUniversalTime();
        var utcNow = DateTimeOffset.UtcNow;
        if (safeStartedAtUtc > utcNow)
        {
            safeStartedAtUtc = utcNow;
        }

        return new Timestamps(safeStartedAtUtc.UtcDateTime);
    }

    /// <summary>
    /// Returns null when the game is not running. Without a session token and backend URL, it uses
    /// the local-name fallback or the cache. Otherwise a saved character fixes the preferred name
    /// and seeds the cache, and a fresh, matching cache short-circuits. Failing that, the backend
    /// account summary picks a role, which is saved back to the session. If that fails, the saved
    /// character, the local fallback and then the cache are used, in that order.
    /// </summary>
    private static async Task<ClassicRoleSummary?> ResolveCharacterAsync(
        PresenceSnapshot snapshot,
        PresenceOptions options,
        LauncherPresenceSessionStore sessionStore,
        ClassicApiService apiService,
        CancellationToken cancellationToken)
    {
        if (!snapshot.IsGameRunning)
        {
            return null;
        }

        var localCharacterName = string.IsNullOrWhiteSpace(snapshot.UserName)
            ? null
            : snapshot.UserName.Trim();
        var currentRealm = ParseRealmNumber(snapshot.RealmName);
        var localCharacterFallback = BuildLocalCharacterFallback(localCharacterName);
        // This load is keyed by the local character name and realm as well, unlike the one in
        // Main.
        var session = await sessionStore.LoadAsync(
            options.GameRoot,
            options.ServerProfileCode,
            options.LocaleCode,
            options.ProcessName,
            localCharacterName,
            currentRealm,
            cancellationToken);
        if (session is null ||
            string.IsNullOrWhiteSpace(session.AccessToken) ||
            string.IsNullOrWhiteSpace(session.BackendBaseUrl))
        {
            return localCharacterFallback ?? _cachedCharacterRole;
        }

        // A snapshot name equal to the session's account username is dropped, so it never becomes
        // the preferred character name.
        if (!string.IsNullOrWhiteSpace(localCharacterName) &&
            string.Equals(
                localCharacterName,
                session.Username,
                StringComparison.OrdinalIgnoreCase))
        {
            localCharacterName = null;
        }

        var persistedCharacter = BuildPersistedCharacter(session);
        var preferredCharacterName = !string.IsNullOrWhiteSpace(persistedCharacter?.Name)
            ? persistedCharacter!.Name
            : localCharacterName;

        if (persistedCharacter is not null)
        {
            _cachedCharacterRole = persistedCharacter;
        }

        // The cache is reused only while it is younger than CharacterRefreshInterval and still
        // fits the current realm and preferred name.
        if (_cachedCharacterRole is not null &&
            _lastCharacterResolvedAtUtc is not null &&
            DateTimeOffset.UtcNow - _lastCharacterResolvedAtUtc.Value < CharacterRefreshInterval &&
            IsRoleMatch(_cachedCharacterRole, currentRealm, preferredCharacterName))
        {
            return _cachedCharacterRole;
        }

        try
        {
            var launcherSettings = new LauncherSettings
            {
                BackendBaseUrl = session.BackendBaseUrl!,
                SelectedServerProfileCode = session.ServerProfileCode
            };
            var accountSummary = await apiService.GetAccountSummaryAsync(
                launcherSettings,
                session.AccessToken!,
                cancellationToken);
            // Can set the cache to null when no role qualifies; the fallbacks below then apply.
            _cachedCharacterRole = SelectActiveRole(accountSummary.Roles, currentRealm, preferredCharacterName);
            _lastCharacterResolvedAtUtc = DateTimeOffset.UtcNow;
            if (_cachedCharacterRole is not null)
            {
                // Login fields are copied unchanged and only the character fields and UpdatedAtUtc
                // are replaced; setActiveSession is false.
                await sessionStore.SaveAsync(
                    new LauncherPresenceSession
                    {
                        Username = session.Username,
                        AccessToken = session.AccessToken,
                        BackendBaseUrl = session.BackendBaseUrl,
                        InstallRootPath = session.InstallRootPath,
                        ServerProfileCode = session.ServerProfileCode,
                        LocaleCode = session.LocaleCode,
                        ProcessName = session.ProcessName,
                        CharacterName = _cachedCharacterRole.Name,
                        CharacterFaction = _cachedCharacterRole.Faction,
                        CharacterAffinity = _cachedCharacterRole.Affinity,
                        CharacterLevel = _cachedCharacterRole.Level,
                        CharacterAscended = _cachedCharacterRole.Ascended,
                        CharacterLastRealm = _cachedCharacterRole.LastRealm,
                        CharacterLastLoginAtUtc = _cachedCharacterRole.LastLoginAtUtc,
                        UpdatedAtUtc = DateTimeOffset.UtcNow
                    },
                    setActiveSession: false,
                    cancellationToken);
                return _cachedCharacterRole;
            }
        }
        catch
        {
        }

        if (persistedCharacter is not null)
        {
            // Stamping the time lets a matching cache skip the backend for the next
            // CharacterRefreshInterval.
            _lastCharacterResolvedAtUtc = DateTimeOffset.UtcNow;
            return persistedCharacter;
        }

        if (localCharacterFallback is not null)
        {
            // A cached role with the same name as the local fallback is preferred because it can
            // carry faction, level and affinity, which the fallback lacks.
            return _cachedCharacterRole is not null &&
                   string.Equals(_cachedCharacterRole.Name, localCharacterFallback.Name, StringComparison.OrdinalIgnoreCase)
                ? _cachedCharacterRole
                : localCharacterFallback;
        }

        return _cachedCharacterRole;
    }

    /// <summary>
    /// Returns null when the session has no saved character name. Text fields are trimmed, missing
    /// values become empty or false, and a negative saved level becomes 0.
    /// </summary>
    private static ClassicRoleSummary? BuildPersistedCharacter(LauncherPresenceSession session)
    {
        if (string.IsNullOrWhiteSpace(session.CharacterName))
        {
            return null;
        }

        return new ClassicRoleSummary
        {
            Name = session.CharacterName.Trim(),
            Faction = session.CharacterFaction?.Trim() ?? string.Empty,
            Affinity = session.CharacterAffinity?.Trim() ?? string.Empty,
            Level = Math.Max(0, session.CharacterLevel ?? 0),
            Ascended = session.CharacterAscended ?? false,
            LastRealm = session.CharacterLastRealm,
            LastLoginAtUtc = session.CharacterLastLoginAtUtc
        };
    }

    /// <summary>
    /// The realm test applies only when both the current and the role's last realm are known. The
    /// name test passes when there is no preferred name.
    /// </summary>
    private static bool IsRoleMatch(ClassicRoleSummary? role, int? currentRealm, string? preferredName)
    {
        if (role is null)
        {
            return false;
        }

        if (currentRealm is not null && role.LastRealm is not null && role.LastRealm != currentRealm)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(preferredName) ||
               string.Equals(role.Name, preferredName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps a plausible snapshot name as a role that has only a name.
    /// </summary>
    private static ClassicRoleSummary? BuildLocalCharacterFallback(string? localCharacterName)
    {
        if (!LooksLikeCharacterName(localCharacterName))
        {
            return null;
        }

        return new ClassicRoleSummary
        {
            Name = localCharacterName!.Trim()
        };
    }

    /// <summary>
    /// Accepts 2 to 24 characters with no whitespace and at least one letter, plus either an
    /// uppercase letter, or no digits and a leading letter. "Aria", "aria" and "Aria7" pass;
    /// "aria7" and "12ab" fail because they have digits and no uppercase; "A" fails on length.
    /// </summary>
    private static bool LooksLikeCharacterName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Length is < 2 or > 24 || trimmed.Any(char.IsWhiteSpace))
        {
            return false;
        }

        var hasLetter = trimmed.Any(char.IsLetter);
        var hasUppercase = trimmed.Any(char.IsUpper);
        var hasDigit = trimmed.Any(char.IsDigit);
        if (!hasLetter)
        {
            return false;
        }

        return hasUppercase || (!hasDigit && char.IsLetter(trimmed[0]));
    }

    /// <summary>
    /// Narrows the candidates step by step, and each step is applied only when it leaves something.
    /// First it keeps logged-in roles, or else roles that logged in during the last 20 minutes;
    /// then roles on the current realm; then roles with the preferred name, searching the whole
    /// account if the candidates have none. The winner is logged in first, then has the latest
    /// login, then the highest level. Example: A is logged in on realm 2 and B logged in 5 minutes
    /// ago on realm 3; with realm 3 and preferred name "B", the realm step finds nothing among [A],
    /// so the account-wide name match returns B.
    /// </summary>
    internal static ClassicRoleSummary? SelectActiveRole(
        IEnumerable<ClassicRoleSummary> roles,
        int? currentRealm,
        string? preferredName)
    {
        var allRoles = roles.ToList();
        var candidates = allRoles.Where(role => role.IsLogged).ToList();
        if (candidates.Count == 0)
        {
            // This fallback window is fixed at 20 minutes and does not depend on the loop
            // interval.
            candidates = allRoles.Where(role =>
                    role.LastLoginAtUtc is not null &&
                    DateTimeOffset.UtcNow - role.LastLoginAtUtc.Value < TimeSpan.FromMinutes(20))
                .ToList();
        }

        if (currentRealm is not null)
        {
            var sameRealmRoles = candidates.Where(role => role.LastRealm == currentRealm).ToList();
            if (sameRealmRoles.Count > 0)
            {
                candidates = sameRealmRoles;
            }
        }

        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            var candidateNameMatches = candidates
                .Where(role => string.Equals(role.Name, preferredName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidateNameMatches.Count > 0)
            {
                candidates = candidateNameMatches;
            }
            else
            {
                var accountWideMatches = allRoles
                    .Where(role => string.Equals(role.Name, preferredName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (accountWideMatches.Count > 0)
                {
                    candidates = accountWideMatches;
                }
            }
        }

        return candidates
            .OrderByDescending(role => role.IsLogged)
            .ThenByDescending(role => role.LastLoginAtUtc ?? DateTimeOffset.MinValue)
            .ThenByDescending(role => role.Level)
            .FirstOrDefault();
    }

    /// <summary>
    /// Reads the first "Realm" followed by whitespace and digits, without regard to case: "Realm
    /// 12" gives 12, while "Realm12", text without the word, or digits too large for int give null.
    /// </summary>
    private static int? ParseRealmNumber(string? realmName)
    {
        if (string.IsNullOrWhiteSpace(realmName))
        {
            return null;
        }

        var match = Regex.Match(realmName, @"Realm\s+(?<realm>\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        return int.TryParse(match.Groups["realm"].Value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// A role with a faction gets that faction's normalized asset key; otherwise the configured
    /// small image key is used.
    /// </summary>
    private static string? ResolveSmallImageKey(ClassicRoleSummary? role, PresenceOptions options)
    {
        if (!string.IsNullOrWhiteSpace(role?.Faction))
        {
            return NormalizeDiscordAssetKey(role.Faction);
        }

        return options.SmallImageKey;
    }

    /// <summary>
    /// With a faction, the hover text is level and faction plus the affinity when present, for
    /// example "Lv 80 Vim | Arcane". Without one it is the configured text, or else the play state
    /// passed in.
    /// </summary>
    private static string? ResolveSmallImageText(ClassicRoleSummary? role, PresenceOptions options, string fallbackState)
    {
        if (!string.IsNullOrWhiteSpace(role?.Faction))
        {
            var factionText = (FormatRoleLevel(role) + " " + role.Faction).Trim();
            if (string.IsNullOrWhiteSpace(role.Affinity))
            {
                return factionText;
            }

            return factionText + " | " + role.Affinity.Trim();
        }

        return string.IsNullOrWhiteSpace(options.SmallImageText)
            ? fallbackState
            : options.SmallImageText;
    }

    /// <summary>
    /// Returns an empty string for a missing role or a level of 0 or less. Otherwise it clamps the
    /// level to 1..170 and prefixes "Lv", or "Asc" for ascended roles; level 200 ascended gives
    /// "Asc 170".
    /// </summary>
    private static string FormatRoleLevel(ClassicRoleSummary? role)
    {
        if (role is null || role.Level <= 0)
        {
            return string.Empty;
        }

        if (!role.Ascended)
        {
            return $"Lv {Math.Clamp(role.Level, 1, 170)}";
        }

        return $"Asc {Math.Clamp(role.Level, 1, 170)}";
    }

    /// <summary>
    /// Lowercases and trims the value and maps spelling variants to a single key. It then turns
    /// each run of characters other than a-z and 0-9 into one hyphen and trims hyphens from the
    /// ends. "Sky Song" gives "skysong", "Incense Mage" gives "incense-mage" and "Dark  Blade"
    /// gives "dark-blade". A result that is empty, such as one made only of symbols, is replaced by
    /// a fixed fallback key.
    /// </summary>
    private static string NormalizeDiscordAssetKey(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        normalized = normalized switch
        {
            "incense mage" or "incense-mage" or "incense" => "incense-mage",
            "jadeon" => "jadeon",
            "skysong" or "sky song" or "sky-song" => "skysong",
            "vim" => "vim",
            "lupin" => "lupin",
            "modo" => "modo",
            "balo" => "balo",
            "arden" => "arden",
            "celan" => "celan",
            "rayan" => "rayan",
            "forta" => "forta",
            "voida" => "voida",
            "psychea" => "psychea",
            "kytos" => "kytos",
            "hydran" => "hydran",
            "seira" => "seira",
            "gevrin" => "gevrin",
            _ => normalized
        };

        normalized = Regex.Replace(normalized, @"[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(normalized) ? "lumen-logo" : normalized;
    }

    /// <summary>
    /// Without a valid absolute website URL, no buttons are sent, even if the download URL is
    /// valid. The website button always comes first, and the download button is added only for a
    /// valid absolute URL.
    /// </summary>
    private static Button[]? BuildButtons(PresenceOptions options)
    {
        if (!Uri.TryCreate(options.WebsiteBaseUrl, UriKind.Absolute, out var websiteUri))
        {
            return null;
        }

        var buttons = new List<Button>
        {
            new()
            {
                Label = options.WebsiteButtonLabel,
                Url = websiteUri.ToString()
            }
        };

        if (Uri.TryCreate(options.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            buttons.Add(new Button
            {
                Label = options.DownloadButtonLabel,
                Url = downloadUri.ToString()
            });
        }

        return buttons.ToArray();
    }

    /// <summary>
    /// GetProcessById throws when no process has that id, so any failure counts as exited and stops
    /// the helper.
    /// </summary>
    private static bool IsParentProcessExited(int processId)
    {
        try
        {
            using var parentProcess = System.Diagnostics.Process.GetProcessById(processId);
            return parentProcess.HasExited;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The property initializers apply only when the type is constructed directly; Parse supplies
    /// its own fallback for each value.
    /// </summary>
    internal sealed class PresenceOptions
    {
        public string ProcessName { get; init; } = "elementclient";
        public string? GameRoot { get; init; }
        public string ServerProfileCode { get; init; } = "classic";
        public string LocaleCode { get; init; } = "en";
        public string ClientId { get; init; } = string.Empty;
        public string WebsiteBaseUrl { get; init; } = RespawnBrand.WebsiteBaseUrl;
        public string LargeImageKey { get; init; } = "respawn-logo";
        public string GameTitle { get; init; } = "Jade Dynasty 531";
        public string LauncherTitle { get; init; } = "QuaviRia";
        public string WebsiteButtonLabel { get; init; } = "Open Classic";
        public string DownloadButtonLabel { get; init; } = "Get Launcher";
        public string DownloadUrl { get; init; } = string.Empty;
        public string? SmallImageKey { get; init; }
        public string? SmallImageText { get; init; }
        public int ParentProcessId { get; init; }
        public DateTimeOffset? LauncherStartedAtUtc { get; init; }
        public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(10);
        public bool Once { get; init; }

        /// <summary>
        /// Reads "--key value" pairs with keys ignoring case, and a repeated key keeps its last
        /// value. A key followed by nothing, by whitespace or by another "--" token is stored as
        /// "true", and tokens that are neither keys nor consumed values are ignored. For example,
        /// ["--once", "--clientId", "123"] gives once = "true" and clientId = "123".
        /// </summary>
        public static PresenceOptions Parse(IReadOnlyList<string> args)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < args.Count; index++)
            {
                var current = args[index];
                if (!current.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                var key = current[2..];
                var next = index + 1 < args.Count ? args[index + 1] : string.Empty;
                if (!string.IsNullOrWhiteSpace(next) && !next.StartsWith("--", StringComparison.Ordinal))
                {
                    values[key] = next;
                    index++;
                    continue;
                }

                values[key] = "true";
            }

            // Only a positive whole number of seconds replaces the 10-second default; "0", "-5" or
            // "abc" keep 10 s.
            var interval = TimeSpan.FromSeconds(10);
            if (values.TryGetValue("intervalSeconds", out var intervalText) &&
                int.TryParse(intervalText, out var intervalSeconds) &&
                intervalSeconds > 0)
            {
                interval = TimeSpan.FromSeconds(intervalSeconds);
            }

            var parentProcessId = 0;
            if (values.TryGetValue("parentPid", out var parentPidText))
            {
                // A failed parse leaves 0, which turns off the parent check in Main.
                _ = int.TryParse(parentPidText, out parentProcessId);
            }

            DateTimeOffset? launcherStartedAtUtc = null;
            // An unparsable launcher start time leaves it null, so the idle presence shows no
            // timer.
            if (values.TryGetValue("launcherStartedAtUtc", out var launcherStartedAtText) &&
                DateTimeOffset.TryParse(launcherStartedAtText, out var parsedLauncherStartedAtUtc))
            {
                launcherStartedAtUtc = parsedLauncherStartedAtUtc;
            }

            // Once is set only when the stored value is exactly "true", ignoring case, so "--once
            // yes" leaves it false.
            return new PresenceOptions
            {
                ProcessName = values.GetValueOrDefault("process") ?? "elementclient",
                GameRoot = values.GetValueOrDefault("gameRoot"),
                ServerProfileCode = values.GetValueOrDefault("serverProfile") ?? "classic",
                LocaleCode = RespawnBrand.NormalizeClientLocale(values.GetValueOrDefault("locale")),
                ClientId = values.GetValueOrDefault("clientId") ?? string.Empty,
                WebsiteBaseUrl = values.GetValueOrDefault("website") ?? RespawnBrand.WebsiteBaseUrl,
                LargeImageKey = values.GetValueOrDefault("largeImageKey") ?? "lumen-logo",
                GameTitle = values.GetValueOrDefault("gameTitle") ?? "Jade Dynasty Classic",
                LauncherTitle = values.GetValueOrDefault("launcherTitle") ?? "QuaviRia",
                WebsiteButtonLabel = values.GetValueOrDefault("websiteButtonLabel") ?? "Open Classic",
                DownloadButtonLabel = values.GetValueOrDefault("downloadButtonLabel") ?? "Get Launcher",
                DownloadUrl = values.GetValueOrDefault("downloadUrl") ?? string.Empty,
                SmallImageKey = values.GetValueOrDefault("smallImageKey"),
                SmallImageText = values.GetValueOrDefault("smallImageText"),
                ParentProcessId = parentProcessId,
                LauncherStartedAtUtc = launcherStartedAtUtc,
                Once = string.Equals(values.GetValueOrDefault("once"), "true", StringComparison.OrdinalIgnoreCase),
                Interval = interval
            };
        }
    }
}
