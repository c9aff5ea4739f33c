/*
 * Works out which game install, manifest URL and version URL go with the selected server profile
 * and client locale, and builds the cheaper patch plans before any full verification. Install
 * resolution first tries a root the user picked and saved under a "profile:locale" key, then a
 * portable slot next to the launcher. URL lookup tries an override from the signed-in account's
 * launcher server list before falling back to settings. Each Try… planner returns null when its
 * preconditions fail or it throws, so the caller can move on to another plan; all of them read
 * SelectedInstall, HealthCheck and the version flags, and write PatchApplyStatus and the log. Once
 * a manifest is verified, the trusted version, a legacy marker file and a per-file hash snapshot
 * are saved, and the fast version plan later compares against that snapshot.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns the first discovered install whose root matches, in this order: the saved preferred
    /// root, the preferred target's root, then the portable slot's root. If none match, it returns
    /// the preferred target itself or the slot target, so the result need not be in installs. All
    /// root comparisons ignore case.
    /// </summary>
    private GameInstallInfo? ResolveInstallForSelectedProfile(IReadOnlyList<GameInstallInfo> installs)
    {
        var selectedProfile = NormalizeServerProfileCode(SelectedServerProfileCode);
        var isClassicProfile = string.Equals(selectedProfile, "classic", StringComparison.OrdinalIgnoreCase);
        // The slot target is based in the app's base directory and is used when nothing better
        // matches.
        var slotTarget = _gameDiscoveryService.CreatePortableInstallTarget(
            AppContext.BaseDirectory,
            SelectedServerProfileCode,
            SelectedClientLocaleCode,
            _settings.PrimaryClientLocaleCode);
        var preferredGameRootPath = GetPreferredGameRootPathForSelectedLocale();
        var preferredRoot = _gameDiscoveryService.NormalizeGameRoot(preferredGameRootPath);
        // A target is built from the saved root only when one exists for the current profile and
        // locale.
        var preferredTarget = string.IsNullOrWhiteSpace(preferredGameRootPath)
            ? null
            : _gameDiscoveryService.CreateInstallTargetFromFolderSelection(
                preferredGameRootPath,
                SelectedServerProfileCode,
                SelectedClientLocaleCode,
                _settings.PrimaryClientLocaleCode);
        if (preferredTarget is not null)
        {
            var preferredTargetAssessment = AssessInstallTarget(preferredTarget, preferredGameRootPath);
            // A blocked folder is dropped both as a match key and as a fallback, so resolution
            // falls through to the slot target instead of returning an install that was assessed
            // as blocked.
            if (preferredTargetAssessment.IsBlocked)
            {
                preferredRoot = null;
                preferredTarget = null;
            }
        }
        string? legacyClassicRoot = null;

        return installs.FirstOrDefault(install => !string.IsNullOrWhiteSpace(preferredRoot) &&
                                                  string.Equals(install.RootPath, preferredRoot, StringComparison.OrdinalIgnoreCase))
               ?? installs.FirstOrDefault(install => preferredTarget is not null &&
                                                   string.Equals(install.RootPath, preferredTarget.RootPath, StringComparison.OrdinalIgnoreCase))
               ?? installs.FirstOrDefault(install => string.Equals(
                   install.RootPath,
                   slotTarget.RootPath,
                   StringComparison.OrdinalIgnoreCase))
               ?? installs.FirstOrDefault(install => !string.IsNullOrWhiteSpace(legacyClassicRoot) &&
                                                    string.Equals(install.RootPath, legacyClassicRoot, StringComparison.OrdinalIgnoreCase))
               ?? preferredTarget
               ?? slotTarget;
    }

    /// <summary>
    /// Makes sure the selected install appears in DiscoveredInstalls, so a fallback target from
    /// ResolveInstallForSelectedProfile can be shown. It does nothing when nothing is selected, and
    /// it adds nothing when an entry with the same root already exists (ignoring case), which keeps
    /// the list free of duplicates.
    /// </summary>
    private void EnsureSelectedInstallTracked()
    {
        if (SelectedInstall is null)
        {
            return;
        }

        if (!DiscoveredInstalls.Any(install => string.Equals(install.RootPath, SelectedInstall.RootPath, StringComparison.OrdinalIgnoreCase)))
        {
            DiscoveredInstalls.Add(SelectedInstall);
        }
    }

    /// <summary>
    /// Two nulls count as different here, so a missing install never matches anything.
    /// </summary>
    private static bool IsSameInstallRoot(GameInstallInfo? left, GameInstallInfo? right)
    {
        return left is not null &&
               right is not null &&
               string.Equals(left.RootPath, right.RootPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The per-key dictionary wins. An entry that is empty or whitespace is treated as missing, so
    /// the older single-value settings are consulted instead.
    /// </summary>
    private string? GetPreferredGameRootPathForSelectedLocale()
    {
        var profileLocaleKey = BuildProfileLocaleKey(SelectedServerProfileCode, SelectedClientLocaleCode);
        if (_settings.PreferredGameRoots.TryGetValue(profileLocaleKey, out var preferredRoot) &&
            !string.IsNullOrWhiteSpace(preferredRoot))
        {
            return preferredRoot;
        }

        var selectedProfile = NormalizeServerProfileCode(SelectedServerProfileCode);
        // Only the classic profile falls back to the older single-value fields; every other
        // profile with no dictionary entry gets null.
        if (!string.Equals(selectedProfile, "classic", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Locale zh reads PreferredGameRootPathRu, ru and vi have no legacy value, and every other
        // locale reads PreferredGameRootPath.
        return NormalizeClientLocaleCode(SelectedClientLocaleCode) switch
        {
            "zh" => _settings.PreferredGameRootPathRu,
            "ru" or "vi" => null,
            _ => _settings.PreferredGameRootPath
        };
    }

    /// <summary>
    /// Mirrors the getter so a value written here is read back the same way. A blank path removes
    /// the dictionary key instead of storing an empty string, and for the classic profile the
    /// matching legacy field is updated too, which clears it when rootPath is null.
    /// </summary>
    private void SetPreferredGameRootPathForSelectedLocale(string? rootPath)
    {
        var profileLocaleKey = BuildProfileLocaleKey(SelectedServerProfileCode, SelectedClientLocaleCode);
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            _settings.PreferredGameRoots.Remove(profileLocaleKey);
        }
        else
        {
            _settings.PreferredGameRoots[profileLocaleKey] = rootPath;
        }

        var selectedProfile = NormalizeServerProfileCode(SelectedServerProfileCode);
        if (!string.Equals(selectedProfile, "classic", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        switch (NormalizeClientLocaleCode(SelectedClientLocaleCode))
        {
            case "zh":
                _settings.PreferredGameRootPathRu = rootPath;
                return;
            case "ru" or "vi":
                return;
            default:
                _settings.PreferredGameRootPath = rootPath;
                return;
        }
    }

    /// <summary>
    /// Reads from the merged effective settings rather than resolving from the current selection
    /// the way GetSelectedPatchManifestUrl does.
    /// </summary>
    private string? GetActiveJsonManifestUrl()
    {
        return BuildEffectiveSettings().JsonManifestUrl;
    }

    /// <summary>
    /// Resolution order: the rush profile ignores the locale, a launcher override wins when
    /// present, ru and vi have a feed only on classic, and otherwise the profile picks a settings
    /// field. For zh that field's Ru variant is preferred. For example, main with zh and
    /// JsonManifestUrlMainRu unset falls back to JsonManifestUrlMain. A null setting is passed as
    /// an empty string to NormalizeOptionalUrl.
    /// </summary>
    private string? GetSelectedPatchManifestUrl()
    {
        var normalizedProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode);
        var normalizedLocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode);
        // Forcing en means rush always takes the non-zh settings path and never reaches the ru or
        // vi branches.
        if (string.Equals(normalizedProfileCode, "rush", StringComparison.OrdinalIgnoreCase))
        {
            normalizedLocaleCode = "en";
        }
        var launcherOverride = GetLauncherManifestUrlOverride(normalizedProfileCode, normalizedLocaleCode);
        if (!string.IsNullOrWhiteSpace(launcherOverride))
        {
            return launcherOverride;
        }

        // Returning null for ru and vi on any other profile means those combinations have no
        // manifest feed at all.
        if (normalizedLocaleCode == "ru")
        {
            return normalizedProfileCode == "classic"
                ? NormalizeOptionalUrl(_settings.JsonManifestUrlRussian ?? string.Empty)
                : null;
        }
        if (normalizedLocaleCode == "vi")
        {
            return normalizedProfileCode == "classic"
                ? NormalizeOptionalUrl(_settings.JsonManifestUrlVietnamese ?? string.Empty)
                : null;
        }
        return normalizedProfileCode switch
        {
            "main" => normalizedLocaleCode == "zh"
                ? NormalizeOptionalUrl(_settings.JsonManifestUrlMainRu ?? _settings.JsonManifestUrlMain ?? string.Empty)
                : NormalizeOptionalUrl(_settings.JsonManifestUrlMain ?? string.Empty),
            "rush" => normalizedLocaleCode == "zh"
                ? NormalizeOptionalUrl(_settings.JsonManifestUrlHighRateRu ?? _settings.JsonManifestUrlHighRate ?? string.Empty)
                : NormalizeOptionalUrl(_settings.JsonManifestUrlHighRate ?? string.Empty),
            _ => normalizedLocaleCode == "zh"
                ? NormalizeOptionalUrl(_settings.JsonManifestUrlRu ?? _settings.JsonManifestUrl ?? string.Empty)
                : NormalizeOptionalUrl(_settings.JsonManifestUrl ?? string.Empty)
        };
    }

    /// <summary>
    /// Has the same structure as GetSelectedPatchManifestUrl but reads the version URL fields, so
    /// changes to the profile and locale rules should be made in both.
    /// </summary>
    private string? GetSelectedPatchVersionUrl()
    {
        var normalizedProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode);
        var normalizedLocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode);
        if (string.Equals(normalizedProfileCode, "rush", StringComparison.OrdinalIgnoreCase))
        {
            normalizedLocaleCode = "en";
        }
        var launcherOverride = GetLauncherVersionUrlOverride(normalizedProfileCode, normalizedLocaleCode);
        if (!string.IsNullOrWhiteSpace(launcherOverride))
        {
            return launcherOverride;
        }

        if (normalizedLocaleCode == "ru")
        {
            return normalizedProfileCode == "classic"
                ? NormalizeOptionalUrl(_settings.JsonVersionUrlRussian ?? string.Empty)
                : null;
        }
        if (normalizedLocaleCode == "vi")
        {
            return normalizedProfileCode == "classic"
                ? NormalizeOptionalUrl(_settings.JsonVersionUrlVietnamese ?? string.Empty)
                : null;
        }
        return normalizedProfileCode switch
        {
            "main" => normalizedLocaleCode == "zh"
                ? NormalizeOptionalUrl(_settings.JsonVersionUrlMainRu ?? _settings.JsonVersionUrlMain ?? string.Empty)
                : NormalizeOptionalUrl(_settings.JsonVersionUrlMain ?? string.Empty),
            "rush" => normalizedLocaleCode == "zh"
                ? NormalizeOptionalUrl(_settings.JsonVersionUrlHighRateRu ?? _settings.JsonVersionUrlHighRate ?? string.Empty)
                : NormalizeOptionalUrl(_settings.JsonVersionUrlHighRate ?? string.Empty),
            _ => normalizedLocaleCode == "zh"
                ? NormalizeOptionalUrl(_settings.JsonVersionUrlRu ?? _settings.JsonVersionUrl ?? string.Empty)
                : NormalizeOptionalUrl(_settings.JsonVersionUrl ?? string.Empty)
        };
    }

    /// <summary>
    /// Matches servers by normalized code, ignoring case. The result is null when there is no
    /// account summary or when no server matches.
    /// </summary>
    private ClassicLauncherServerSummary? GetLauncherServerProfile(string serverProfileCode)
    {
        var normalized = NormalizeServerProfileCode(serverProfileCode);
        return AccountSummary?.Launcher.Servers
            .FirstOrDefault(server => string.Equals(
                NormalizeServerProfileCode(server.Code),
                normalized,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An override exists only when the account lists the profile. ru and vi never get one, so they
    /// always fall back to settings, and zh prefers ManifestUrlRu over ManifestUrl.
    /// </summary>
    private string? GetLauncherManifestUrlOverride(string serverProfileCode, string localeCode)
    {
        var launcherServer = GetLauncherServerProfile(serverProfileCode);
        if (launcherServer is null)
        {
            return null;
        }

        var normalizedLocale = NormalizeClientLocaleCode(localeCode);
        if (normalizedLocale is "ru" or "vi")
        {
            return null;
        }

        var configuredUrl = normalizedLocale == "zh"
            ? launcherServer.ManifestUrlRu ?? launcherServer.ManifestUrl
            : launcherServer.ManifestUrl;
        return NormalizeOptionalUrl(configuredUrl ?? string.Empty);
    }

    /// <summary>
    /// Version URL counterpart of GetLauncherManifestUrlOverride, with the same locale rules
    /// applied to VersionUrlRu and VersionUrl.
    /// </summary>
    private string? GetLauncherVersionUrlOverride(string serverProfileCode, string localeCode)
    {
        var launcherServer = GetLauncherServerProfile(serverProfileCode);
        if (launcherServer is null)
        {
            return null;
        }

        var normalizedLocale = NormalizeClientLocaleCode(localeCode);
        if (normalizedLocale is "ru" or "vi")
        {
            return null;
        }

        var configuredUrl = normalizedLocale == "zh"
            ? launcherServer.VersionUrlRu ?? launcherServer.VersionUrl
            : launcherServer.VersionUrl;
        return NormalizeOptionalUrl(configuredUrl ?? string.Empty);
    }

    /// <summary>
    /// The key is the normalized profile and locale joined by a colon, for example "classic:zh"
    /// when the codes normalize to those values. Getter and setter both use it, so they always
    /// address the same entry.
    /// </summary>
    private static string BuildProfileLocaleKey(string? serverProfileCode, string? localeCode)
    {
        return NormalizeServerProfileCode(serverProfileCode) + ":" + NormalizeClientLocaleCode(localeCode);
    }

    /// <summary>
    /// Skips the refresh if the last one was under 30 seconds ago, unless forcePatchPlanRefresh is
    /// set. This method reads _lastClientStateRefreshUtc but does not update it.
    /// </summary>
    private async Task EnsureFreshClientStateAsync(bool forcePatchPlanRefresh = false)
    {
        if (SelectedInstall is null)
        {
            return;
        }

        if (!forcePatchPlanRefresh &&
            DateTimeOffset.UtcNow - _lastClientStateRefreshUtc < TimeSpan.FromSeconds(30))
        {
            return;
        }

        await RefreshInstallDetailAsync();
    }

    /// <summary>
    /// Builds a plan without hashing the disk. It compares the current verified manifest against
    /// the file hashes saved for the trusted local version. Null means the preconditions failed,
    /// the snapshot did not fit, or something threw, and the caller should use another plan.
    /// </summary>
    private async Task<PatchPlan?> TryBuildFastVersionUpdatePlanAsync()
    {
        if (SelectedInstall is null)
        {
            return null;
        }

        var effectiveSettings = BuildEffectiveSettings();
        if (!CanUseFastVersionUpdatePlan(effectiveSettings))
        {
            return null;
        }

        if (!HasClientVersionUpdate)
        {
            AddLog("Fast client update plan skipped because no version delta is pending.");
            return null;
        }

        try
        {
            var snapshot = await _clientManifestSnapshotService.LoadAsync(
                SelectedInstall,
                SelectedServerProfileCode,
                SelectedClientLocaleCode);
            // The snapshot is rejected if it is missing or empty, if it was taken for a different
            // version than the one now installed, or if it came from a different manifest URL than
            // the active feed. Any of these would make its hashes a wrong baseline.
            if (snapshot is null ||
                snapshot.FileHashes.Count == 0 ||
                !VersionsEqual(snapshot.TrustedVersion, LocalClientVersion) ||
                !string.Equals(snapshot.ManifestUrl, effectiveSettings.JsonManifestUrl, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var verifiedManifest = await _patchManifestService.LoadAsync(effectiveSettings);
            if (verifiedManifest is null)
            {
                return null;
            }

            var fastPlan = _patchPlanService.BuildVersionUpgradePlan(
                verifiedManifest,
                SelectedInstall,
                snapshot.FileHashes);
            // Drift found by the quick check is only logged here; the delta plan is still
            // returned.
            if (ClientQuickCheck?.BlockingRepairRequired == true)
            {
                AddLog("Quick check found local file drift, but a trusted version snapshot exists; using the version delta first to avoid a full verify.");
            }

            PatchApplyStatus = fastPlan.HasWork
                ? $"Fast update path ready: {fastPlan.ChangedFiles:N0} files changed between {LocalClientVersion ?? "current"} and {RemoteClientVersion ?? "latest"}."
                : "Fast update path says no file downloads are required.";
            AddLog(fastPlan.HasWork
                ? $"Using trusted version delta plan with {fastPlan.ChangedFiles:N0} files to download."
                : "Trusted version delta plan found no changed files.");
            OnPropertyChanged(nameof(PatchPlanSummary));
            // With nothing to download, the client is already current. Health is re-checked first
            // so the saved state records up-to-date health, then the trusted version and snapshot
            // are saved for the next run.
            if (!fastPlan.HasWork)
            {
                HealthCheck = await _gameHealthService.CheckAsync(SelectedInstall);
                await SaveTrustedClientVersionAsync(verifiedManifest);
                await SaveTrustedClientManifestSnapshotAsync(verifiedManifest);
            }
            return fastPlan;
        }
        catch (Exception ex)
        {
            AddLog("Fast client update plan fallback triggered: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Uses a delta file published for exactly this local-to-remote version pair. It needs a valid,
    /// healthy install and known versions on both sides, and returns null when the delta is missing
    /// or its versions do not match.
    /// </summary>
    private async Task<PatchPlan?> TryBuildPublishedVersionDeltaPlanAsync()
    {
        if (SelectedInstall is null ||
            !SelectedInstall.IsValid ||
            HealthCheck?.IsHealthy != true ||
            !HasPatchFeedAvailable ||
            !HasClientVersionUpdate ||
            !HasKnownLocalClientVersion ||
            !HasKnownRemoteClientVersion)
        {
            return null;
        }

        var effectiveSettings = BuildEffectiveSettings();
        if (string.IsNullOrWhiteSpace(effectiveSettings.JsonManifestUrl) ||
            string.IsNullOrWhiteSpace(LocalClientVersion) ||
            string.IsNullOrWhiteSpace(RemoteClientVersion))
        {
            return null;
        }

        try
        {
            var deltaUrl = BuildPublishedVersionDeltaUrl(
                effectiveSettings.JsonManifestUrl,
                LocalClientVersion,
                RemoteClientVersion);
            var deltaManifest = await _patchManifestService.LoadAsync(deltaUrl);
            // The delta's target is its Version, or its DisplayVersion when Version is empty.
            var deltaTargetVersion = FirstNonEmpty(deltaManifest?.Version, deltaManifest?.DisplayVersion);
            if (deltaManifest is null ||
                !VersionsEqual(deltaManifest.FromVersion, LocalClientVersion) ||
                !VersionsEqual(deltaTargetVersion, RemoteClientVersion))
            {
                AddLog(
                    $"Published version delta {LocalClientVersion} -> {RemoteClientVersion} was unavailable or did not match the active feed.");
                return null;
            }

            // Progress<T> captures the synchronization context at construction, so these property
            // updates run on the context that created it.
            var progress = new Progress<PatchPlanProgress>(update =>
            {
                PatchProgressPercent = update.Percent;
                PatchApplyStatus = update.Message;
                ClientWorkDetail = update.Message;
            });
            // The full manifest is downloaded only when PatchPlanService says this delta needs it;
            // otherwise null is passed.
            var completeManifest = PatchPlanService.RequiresCompleteManifest(deltaManifest)
                ? await _patchManifestService.LoadAsync(effectiveSettings)
                : null;
            var plan = await _patchPlanService.BuildPublishedVersionDeltaPlanAsync(
                deltaManifest,
                SelectedInstall,
                progress,
                completeManifest: completeManifest);

            PatchApplyStatus = plan.HasWork
                ? $"Version update ready: {plan.ChangedFiles:N0} changed files need download."
                : "Version update files are already current.";
            AddLog(plan.HasWork
                ? $"Using published version delta {LocalClientVersion} -> {RemoteClientVersion} with {plan.ChangedFiles:N0} files to download."
                : $"Published version delta {LocalClientVersion} -> {RemoteClientVersion} is already applied.");
            // Records the chosen plan with both versions, the delta URL, and the counts of delta
            // and changed files.
            TrackRemoteEvent(
                "client.patch.plan",
                "version-delta-update",
                "info",
                PatchApplyStatus,
                false,
                ("localVersion", LocalClientVersion),
                ("remoteVersion", RemoteClientVersion),
                ("deltaManifestUrl", deltaUrl),
                ("deltaFiles", deltaManifest.Files.Count),
                ("changedFiles", plan.ChangedFiles));
            OnPropertyChanged(nameof(PatchPlanSummary));
            return plan;
        }
        catch (Exception ex)
        {
            AddLog("Published version delta fallback triggered: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Resolves a "deltas" folder next to the manifest and names the file from the escaped, trimmed
    /// versions. For example, a manifest at ".../feed/manifest.json" with versions 1.2 and 1.3
    /// gives ".../feed/deltas/1.2-1.3.json". A manifest URL that is not absolute throws, and the
    /// caller's catch turns that into null.
    /// </summary>
    private static string BuildPublishedVersionDeltaUrl(
        string manifestUrl,
        string fromVersion,
        string toVersion)
    {
        var manifestUri = new Uri(manifestUrl, UriKind.Absolute);
        var deltaFileName = Uri.EscapeDataString(fromVersion.Trim()) +
                            "-" +
                            Uri.EscapeDataString(toVersion.Trim()) +
                            ".json";
        return new Uri(new Uri(manifestUri, "./"), "deltas/" + deltaFileName).ToString();
    }

    /// <summary>
    /// Used only when the quick check demands a repair and no version update is pending, so it
    /// never competes with the version plans. Null tells the caller to fall back.
    /// </summary>
    private async Task<PatchPlan?> TryBuildQuickAnchorRepairPlanAsync()
    {
        if (SelectedInstall is null ||
            !SelectedInstall.IsValid ||
            !HasPatchFeedAvailable ||
            ClientQuickCheck?.BlockingRepairRequired != true ||
            HasClientVersionUpdate)
        {
            return null;
        }

        var effectiveSettings = BuildEffectiveSettings();
        if (string.IsNullOrWhiteSpace(effectiveSettings.JsonManifestUrl))
        {
            return null;
        }

        try
        {
            // Unlike the delta planner's progress, this one leaves ClientWorkDetail unchanged.
            var progress = new Progress<PatchPlanProgress>(update =>
            {
                PatchProgressPercent = update.Percent;
                PatchApplyStatus = update.Message;
            });
            var plan = await _patchPlanService.BuildAnchorRepairPlanAsync(
                effectiveSettings,
                SelectedInstall,
                progress);
            // A plan that is not configured or has no work is discarded rather than returned.
            if (!plan.IsConfigured || !plan.HasWork)
            {
                AddLog("Quick anchor repair found no downloadable key-file drift.");
                return null;
            }

            PatchApplyStatus = $"Quick repair path ready: {plan.ChangedFiles:N0} key files need download.";
            AddLog($"Using quick anchor repair with {plan.ChangedFiles:N0} key files to download.");
            OnPropertyChanged(nameof(PatchPlanSummary));
            return plan;
        }
        catch (Exception ex)
        {
            AddLog("Quick anchor repair fallback triggered: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Every condition must hold. In particular, the install state must be marked healthy and its
    /// trusted version must equal the local version; otherwise the saved snapshot cannot be trusted
    /// as a baseline for a delta.
    /// </summary>
    private bool CanUseFastVersionUpdatePlan(LauncherSettings effectiveSettings)
    {
        return SelectedInstall?.IsValid == true &&
               HealthCheck?.IsHealthy == true &&
               HasPatchFeedAvailable &&
               IsClientOutdated &&
               HasKnownLocalClientVersion &&
               HasKnownRemoteClientVersion &&
               ClientInstallState?.LastKnownHealthy == true &&
               VersionsEqual(ClientInstallState?.TrustedVersion, LocalClientVersion) &&
               !string.IsNullOrWhiteSpace(effectiveSettings.JsonManifestUrl);
    }

    /// <summary>
    /// Persists the verified version as the install's trusted state and then syncs the legacy
    /// marker. LastKnownHealthy copies the current HealthCheck, which is why callers refresh health
    /// before calling this. Nothing is saved for an invalid install or a manifest without a
    /// verified version.
    /// </summary>
    private async Task SaveTrustedClientVersionAsync(PatchManifestDocument verifiedManifest)
    {
        if (SelectedInstall is null || !SelectedInstall.IsValid)
        {
            return;
        }

        var trustedVersion = ClientManifestTrust.GetVerifiedVersion(verifiedManifest);
        if (string.IsNullOrWhiteSpace(trustedVersion))
        {
            return;
        }

        var state = new ClientInstallState
        {
            InstallRootPath = SelectedInstall.RootPath,
            LaunchRootPath = SelectedInstall.LaunchRootPath,
            ServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode),
            LocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode),
            TrustedVersion = trustedVersion,
            DisplayVersion = trustedVersion,
            ManifestUrl = GetActiveJsonManifestUrl(),
            LastKnownHealthy = HealthCheck?.IsHealthy == true,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        // ClientInstallState changes only after the save finishes, so a failed save leaves the
        // in-memory state as it was.
        await _clientInstallStateService.SaveAsync(state);
        ClientInstallState = state;
        await SyncLegacyVersionMarkerAsync(trustedVersion);
    }

    /// <summary>
    /// A verified version is reported only when the install is valid and healthy and the current
    /// plan is configured with nothing left to download; in any other case the result is null.
    /// </summary>
    private string? GetVerifiedManifestLocalVersion()
    {
        if (SelectedInstall?.IsValid != true || HealthCheck?.IsHealthy != true)
        {
            return null;
        }

        return PatchPlan is { IsConfigured: true, HasWork: false }
            ? ClientManifestTrust.GetVerifiedVersion(PatchPlan.Manifest)
            : null;
    }

    /// <summary>
    /// Writes the trimmed version and a newline to config/patcher/version.sw under the launch root,
    /// creating folders as needed. The write is skipped when the file already holds the same
    /// version (trimmed, ignoring case). Errors are logged, not thrown.
    /// </summary>
    private async Task SyncLegacyVersionMarkerAsync(string? trustedVersion)
    {
        if (SelectedInstall?.IsValid != true || string.IsNullOrWhiteSpace(trustedVersion))
        {
            return;
        }

        try
        {
            var versionPath = Path.Combine(
                SelectedInstall.LaunchRootPath,
                "config",
                "patcher",
                "version.sw");
            var versionDirectory = Path.GetDirectoryName(versionPath);
            if (string.IsNullOrWhiteSpace(versionDirectory))
            {
                return;
            }

            Directory.CreateDirectory(versionDirectory);
            var normalizedTrustedVersion = trustedVersion.Trim();
            var existingVersion = File.Exists(versionPath)
                ? (await File.ReadAllTextAsync(versionPath)).Trim()
                : null;
            if (string.Equals(existingVersion, normalizedTrustedVersion, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await File.WriteAllTextAsync(versionPath, normalizedTrustedVersion + Environment.NewLine);
            AddLog("Synchronized legacy client version marker to " + normalizedTrustedVersion + ".");
        }
        catch (Exception ex)
        {
            AddLog("Legacy client version marker sync skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Saves per-file expected hashes for the trusted version, which
    /// TryBuildFastVersionUpdatePlanAsync later reads. If no manifest is passed, the current one is
    /// loaded from the effective settings. An invalid install, an empty manifest, or one without a
    /// verified version saves nothing.
    /// </summary>
    private async Task SaveTrustedClientManifestSnapshotAsync(PatchManifestDocument? manifest = null)
    {
        if (SelectedInstall is null || !SelectedInstall.IsValid)
        {
            return;
        }

        manifest ??= await _patchManifestService.LoadAsync(BuildEffectiveSettings());
        if (manifest is null || manifest.Files.Count == 0)
        {
            return;
        }

        var trustedVersion = ClientManifestTrust.GetVerifiedVersion(manifest);
        if (string.IsNullOrWhiteSpace(trustedVersion))
        {
            return;
        }

        var snapshot = new ClientManifestSnapshot
        {
            InstallRootPath = SelectedInstall.RootPath,
            LaunchRootPath = SelectedInstall.LaunchRootPath,
            ServerProfileCode = NormalizeServerProfileCode(SelectedServerProfileCode),
            LocaleCode = NormalizeClientLocaleCode(SelectedClientLocaleCode),
            TrustedVersion = trustedVersion,
            ManifestUrl = manifest.ManifestUrl,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            FileHashes = manifest.Files
                .GroupBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().ExpectedHash, StringComparer.OrdinalIgnoreCase)
        };
        await _clientManifestSnapshotService.SaveAsync(snapshot);
    }

    /// <summary>
    /// A manifest without FromVersion is saved directly. One with FromVersion is a version delta,
    /// so the snapshot is taken from a freshly loaded full manifest instead, and only when that
    /// manifest has the same target as the applied one.
    /// </summary>
    private async Task SavePostPatchManifestSnapshotAsync(PatchManifestDocument appliedManifest)
    {
        if (string.IsNullOrWhiteSpace(appliedManifest.FromVersion))
        {
            await SaveTrustedClientManifestSnapshotAsync(appliedManifest);
            return;
        }

        var currentManifest = await _patchManifestService.LoadAsync(BuildEffectiveSettings());
        if (currentManifest is null || currentManifest.Files.Count == 0)
        {
            AddLog("Current full manifest could not be loaded after the version update; snapshot refresh was skipped.");
            return;
        }

        // If the feed moved to another target after patching, the earlier snapshot is kept rather
        // than being replaced by hashes for a version that was not installed.
        if (!ClientManifestTrust.HasSameTarget(appliedManifest, currentManifest))
        {
            AddLog("Full manifest target changed after the version update; preserving the previous snapshot.");
            return;
        }

        await SaveTrustedClientManifestSnapshotAsync(currentManifest);
        AddLog("Saved the current full manifest snapshot after applying the published version delta.");
    }
}
