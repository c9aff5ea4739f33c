/*
 * Holds the data models for a game launcher: market order rows, login and profile results,
 * presence and install state, manifest snapshots, file-check and health results, install paths,
 * identity progress, diagnostics payloads, settings, self-update data and legacy patch feed
 * details. Most types are plain property bags, and their computed properties derive flags, totals
 * and display text from the stored values. ClassicMarketOrderSummary is the one type with
 * behaviour: three generated change hooks keep the available amount, the requested amount and the
 * requested amount's text in step, and a private flag stops the amount and text hooks from
 * bouncing writes back and forth.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.Core.Infrastructure;

namespace QuaviRia.Core.Models;

public sealed partial class ClassicMarketOrderSummary : ObservableObject
{
    /// <summary>
    /// Set only while the hooks write RequestedMatchAmountText themselves, so
    /// OnRequestedMatchAmountTextChanged returns at once instead of parsing that write back into
    /// the amount.
    /// </summary>
    private bool _syncingRequestedMatchAmountText;

    /// <summary>
    /// The toolkit generates an AvailableMatchAmount property from this field that raises
    /// PropertyChanged and then calls OnAvailableMatchAmountChanged with the new value.
    /// </summary>
    [ObservableProperty]
    private int availableMatchAmount;

    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string SellerName { get; set; } = string.Empty;
    public int Amount { get; set; }
    public int Price { get; set; }
    public int TotalPrice => Amount * Price;
    public bool CanCancel { get; set; }
    /// <summary>
    /// Type is compared with "sell" ignoring case, and any other value, empty included, counts as
    /// the buy side, so matching a sell order is a buy and matching anything else is a sell.
    /// </summary>
    public string MatchActionText => string.Equals(Type, "sell", StringComparison.OrdinalIgnoreCase) ? "Buy" : "Sell";
    /// <summary>
    /// An order the user can cancel shows Cancel in place of the match action.
    /// </summary>
    public string PrimaryActionText => CanCancel ? "Cancel" : MatchActionText;
    public string TypeBadgeText => string.Equals(Type, "sell", StringComparison.OrdinalIgnoreCase) ? "Seller" : "Buyer";
    /// <summary>
    /// The amount is floored at 1 for pricing, so a requested 3 at price 50 gives 150, and a
    /// requested 0 is still priced as 50.
    /// </summary>
    public int RequestedTotalPrice => Math.Max(1, RequestedMatchAmount) * Price;
    /// <summary>
    /// Raised from OnAvailableMatchAmountChanged; cancellable orders can never be matched.
    /// </summary>
    public bool CanExecuteMatch => !CanCancel && AvailableMatchAmount > 0;
    /// <summary>
    /// Uses the current culture's N0 format, so 12500 becomes "Max now 12,500" under an English
    /// culture; with nothing available, a sell order reports missing Gold and any other order
    /// reports missing Blood Lumen.
    /// </summary>
    public string MatchAvailabilityText =>
        AvailableMatchAmount > 0
            ? $"Max now {AvailableMatchAmount:N0}"
            : string.Equals(Type, "sell", StringComparison.OrdinalIgnoreCase)
                ? "Not enough Gold"
                : "Not enough Blood Lumen";

    /// <summary>
    /// Starts at 1, the lowest value OnRequestedMatchAmountChanged lets it hold.
    /// </summary>
    [ObservablePropertyAttribute]
    private int requestedMatchAmount = 1;

    /// <summary>
    /// Text form of the requested amount for an input box; it starts as "1" to match the amount.
    /// </summary>
    [ObservablePropertyAttribute]
    private string requestedMatchAmountText = "1";

    /// <summary>
    /// Runs after the new availability is stored, and pulls the requested amount into the range
    /// from 1 to the new maximum.
    /// </summary>
    partial void OnAvailableMatchAmountChanged(int value)
    {
        // Cancellable orders are left alone, and the two derived properties are not re-raised for
        // them.
        if (CanCancel)
        {
            return;
        }

        // With nothing available the request falls to 1; a non-positive request takes the whole
        // availability; otherwise it is clamped, so requested 10 with 4 available becomes 4, and
        // requested 2 with 4 available stays 2.
        var clampedAmount = value <= 0 ? 1 : Math.Clamp(RequestedMatchAmount <= 0 ? value : RequestedMatchAmount, 1, value);
        // The assignment is made only on a change; it runs OnRequestedMatchAmountChanged, which
        // checks the value against the availability just stored.
        if (RequestedMatchAmount != clampedAmount)
        {
            RequestedMatchAmount = clampedAmount;
        }

        // The generator only notifies the backing property, so the properties derived from it are
        // raised here by hand.
        OnPropertyChanged(nameof(CanExecuteMatch));
        OnPropertyChanged(nameof(MatchAvailabilityText));
    }

    /// <summary>
    /// Clamps each new request to the range from 1 to the available amount, or to the order's full
    /// Amount while nothing is available, so with Amount 20, availability 0 and a request of 50 the
    /// amount becomes 20.
    /// </summary>
    partial void OnRequestedMatchAmountChanged(int value)
    {
        if (CanCancel)
        {
            return;
        }

        var maxAmount = Math.Max(1, AvailableMatchAmount > 0 ? AvailableMatchAmount : Amount);
        var normalizedValue = Math.Clamp(value, 1, maxAmount);
        // An out-of-range value is replaced and the hook returns; the replacing assignment runs
        // this hook again with the in-range value, and that second pass syncs the text and raises
        // RequestedTotalPrice.
        if (normalizedValue != value)
        {
            RequestedMatchAmount = normalizedValue;
            return;
        }

        // Rewrites the text in canonical form, so typed input "007" is shown as "7"; the flag
        // keeps the text hook from parsing this write.
        if (!_syncingRequestedMatchAmountText)
        {
            _syncingRequestedMatchAmountText = true;
            // Invariant culture gives plain digits without group separators, which the
            // NumberStyles.None parse in the text hook accepts again.
            RequestedMatchAmountText = normalizedValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncingRequestedMatchAmountText = false;
        }

        OnPropertyChanged(nameof(RequestedTotalPrice));
    }

    /// <summary>
    /// Turns typed text into the requested amount; writes made by the hooks themselves and
    /// cancellable orders are ignored.
    /// </summary>
    partial void OnRequestedMatchAmountTextChanged(string value)
    {
        if (_syncingRequestedMatchAmountText || CanCancel)
        {
            return;
        }

        // Blank input is left in place so the box can be cleared while typing; the amount keeps
        // its last value.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // NumberStyles.None accepts digits only, so "-3", " 5" and "1,000" fail, as do values past
        // int.MaxValue; "0" parses and is then clamped to 1, which also resets the text to "1".
        if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedValue))
        {
            RequestedMatchAmount = parsedValue;
            return;
        }

        // Text that cannot be parsed is replaced with the current amount, under the flag so the
        // write is not parsed again.
        _syncingRequestedMatchAmountText = true;
        RequestedMatchAmountText = RequestedMatchAmount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _syncingRequestedMatchAmountText = false;
    }
}

public sealed class ClassicMarketOrderResult
{
    public int OrderId { get; set; }
    public string Type { get; set; } = string.Empty;
    public int InitialAmount { get; set; }
    public int RemainingAmount { get; set; }
    /// <summary>
    /// Initial 10 with 4 remaining gives 6; a remaining amount above the initial one gives 0, never
    /// a negative count.
    /// </summary>
    public int FulfilledAmount => Math.Max(0, InitialAmount - RemainingAmount);
    public int Price { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class ClassicLoginResult
{
    public string AccessToken { get; set; } = string.Empty;
    public ClassicAccountSummary Account { get; set; } = new();
}

public sealed class ClassicProfileIdentitySummary
{
    public bool Verified { get; set; }
    public string? DiscordId { get; set; }
    public string? DiscordAvatarUrl { get; set; }
    public string? DiscordUsername { get; set; }
    public string? SelectedBorder { get; set; }
    public string? SelectedPicture { get; set; }
    public string? ProfileImageBase64 { get; set; }
}

/// <summary>
/// Snapshot of a running session; the profile, locale and process name start as "classic", "en" and
/// "elementclient", and the character fields stay null until set.
/// </summary>
public sealed class LauncherPresenceSession
{
    public string Username { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string BackendBaseUrl { get; set; } = string.Empty;
    public string ServerProfileCode { get; set; } = "classic";
    public string LocaleCode { get; set; } = "en";
    public string ProcessName { get; set; } = "elementclient";
    public string? InstallRootPath { get; set; }
    public string? CharacterName { get; set; }
    public string? CharacterFaction { get; set; }
    public string? CharacterAffinity { get; set; }
    public int? CharacterLevel { get; set; }
    public bool? CharacterAscended { get; set; }
    public int? CharacterLastRealm { get; set; }
    public DateTimeOffset? CharacterLastLoginAtUtc { get; set; }
    /// <summary>
    /// Defaults to the moment the object is created, not to the moment it is sent.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Per-install record with the same profile and locale defaults as the session; UpdatedAtUtc again
/// starts at creation time.
/// </summary>
public sealed class ClientInstallState
{
    public string InstallRootPath { get; set; } = string.Empty;
    public string LaunchRootPath { get; set; } = string.Empty;
    public string ServerProfileCode { get; set; } = "classic";
    public string LocaleCode { get; set; } = "en";
    public string? TrustedVersion { get; set; }
    public string? DisplayVersion { get; set; }
    public string? ManifestUrl { get; set; }
    public bool LastKnownHealthy { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ClientManifestSnapshot
{
    public string InstallRootPath { get; set; } = string.Empty;
    public string LaunchRootPath { get; set; } = string.Empty;
    public string ServerProfileCode { get; set; } = "classic";
    public string LocaleCode { get; set; } = "en";
    public string? TrustedVersion { get; set; }
    public string? ManifestUrl { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Created empty with the default comparer, so path keys are matched case-sensitively.
    /// </summary>
    public Dictionary<string, string> FileHashes { get; set; } = new();
}

public sealed class ClientQuickCheckResult
{
    public bool ManifestLoaded { get; init; }
    public bool IncompleteRepair { get; init; }
    public int AnchorsChecked { get; init; }
    public int AnchorsMatched { get; init; }
    public int AnchorsMismatched { get; init; }
    public int AdvisoryFilesChecked { get; init; }
    public int AdvisoryFilesMatched { get; init; }
    public int AdvisoryFilesMismatched { get; init; }
    public IReadOnlyList<string> AdvisoryMismatchedPaths { get; init; } = Array.Empty<string>();
    /// <summary>
    /// An unfinished repair counts as coverage even if no anchor file was checked.
    /// </summary>
    public bool HasCoverage => IncompleteRepair || AnchorsChecked > 0;
    /// <summary>
    /// With 5 anchors checked and none mismatched this is true; with no anchors checked and no
    /// unfinished repair there is no coverage, so the anchors are neither in sync nor in need of
    /// repair.
    /// </summary>
    public bool AnchorsInSync => !IncompleteRepair && HasCoverage && AnchorsMismatched == 0;
    /// <summary>
    /// An unfinished repair, or any anchor mismatch under coverage, blocks; 5 anchors checked with
    /// 1 mismatch gives true.
    /// </summary>
    public bool BlockingRepairRequired => IncompleteRepair || (HasCoverage && AnchorsMismatched > 0);
    /// <summary>
    /// Gives the same answer as BlockingRepairRequired.
    /// </summary>
    public bool NeedsUpdate => BlockingRepairRequired;
    public bool HasAdvisoryCoverage => AdvisoryFilesChecked > 0;
    /// <summary>
    /// Advisory mismatches only recommend a repair; they never set BlockingRepairRequired.
    /// </summary>
    public bool AdvisoryRepairRecommended => HasAdvisoryCoverage && AdvisoryFilesMismatched > 0;
    /// <summary>
    /// True only when the anchors are in sync and no advisory file mismatched.
    /// </summary>
    public bool AllCheckedFilesInSync => AnchorsInSync && !AdvisoryRepairRecommended;
}

public sealed class GameHealthCheckResult
{
    public required IReadOnlyList<string> MissingFiles { get; init; }
    public int RequiredFilesPresent { get; init; }
    public int RequiredFilesExpected { get; init; }
    public long CoreDataBytes { get; init; }

    /// <summary>
    /// A result that expects zero files is never healthy, even with nothing missing.
    /// </summary>
    public bool IsHealthy => MissingFiles.Count == 0 && RequiredFilesExpected > 0;
    /// <summary>
    /// 45 of 50 required files present gives 90; zero expected files gives 0 rather than dividing
    /// by zero.
    /// </summary>
    public double CoveragePercent => RequiredFilesExpected == 0 ? 0d : (double)RequiredFilesPresent / RequiredFilesExpected * 100d;
}

public sealed class GameInstallInfo
{
    public string RootPath { get; init; } = string.Empty;
    public string LaunchRootPath { get; init; } = string.Empty;
    public string ElementClientPath { get; init; } = string.Empty;
    public string? LegacyPatcherPath { get; init; }
    public string? LegacyLauncherPath { get; init; }
    public string? CurrentServerPath { get; init; }
    public string Source { get; init; } = "Unknown";
    /// <summary>
    /// Checks the file system on every read.
    /// </summary>
    public bool IsValid => File.Exists(ElementClientPath);

    /// <summary>
    /// Only a client file named elementclient.exe, in any letter case, has a 64-bit sibling,
    /// elementclient64.exe in the same folder; any other name gives null.
    /// </summary>
    public string? ElementClient64Path =>
        !Path.GetFileName(ElementClientPath).Equals("elementclient.exe", StringComparison.OrdinalIgnoreCase)
            ? null
            : Path.Combine(Path.GetDirectoryName(ElementClientPath) ?? string.Empty, "elementclient64.exe");

    /// <summary>
    /// Falls back to the 32-bit client when 64-bit is not asked for, the OS is 32-bit, or the
    /// 64-bit file is missing.
    /// </summary>
    public string ResolveLaunchExecutable(bool use64Bit)
    {
        if (use64Bit && Environment.Is64BitOperatingSystem)
        {
            var client64Path = ElementClient64Path;
            if (client64Path != null && File.Exists(client64Path))
                return client64Path;
        }

        return ElementClientPath;
    }

    public string DisplayName
    {
        get
        {
            // GetFileName returns an empty string for a path ending in a separator, and in that
            // case the name of RootPath is used instead.
            var launchRootName = Path.GetFileName(LaunchRootPath);
            return string.IsNullOrWhiteSpace(launchRootName)
                ? $"{Path.GetFileName(RootPath)} - {RootPath}"
                : $"{launchRootName} - {RootPath}";
        }
    }
}

public sealed class IdentityProgressSummary
{
    public bool PartialQuestHistory { get; init; }
    public IReadOnlyList<IdentityBorderProgress> Borders { get; init; } = Array.Empty<IdentityBorderProgress>();
}

public sealed class IdentityBorderProgress
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Requirement { get; init; } = "";
    public string Description { get; init; } = "";
    public string Note { get; init; } = "";
    public bool Unlocked { get; init; }
    public bool Pending { get; init; }
    public IReadOnlyList<IdentityProgressRow> Rows { get; init; } = Array.Empty<IdentityProgressRow>();
}

public sealed record IdentityProgressRow(string Metric, string Label, double? Current, double Target);

/// <summary>
/// Carries the context fields that are also found, under the same names, on each
/// LauncherDiagnosticEventPayload.
/// </summary>
public sealed class LauncherDiagnosticContextSnapshot
{
    public string? ReportedUsername { get; set; }
    public string? LauncherVersion { get; set; }
    public string? LauncherChannel { get; set; }
    public string? MachineName { get; set; }
    public string? ServerProfileCode { get; set; }
    public string? ClientLocaleCode { get; set; }
    public string? InstallRoot { get; set; }
    public string? LaunchRoot { get; set; }
    public string? SelectedRoleName { get; set; }
}

public sealed class LauncherDiagnosticEventPayload
{
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the payload is created.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public long SequenceNumber { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string EventPhase { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public string? Message { get; set; }
    public string? ReportedUsername { get; set; }
    public string? LauncherVersion { get; set; }
    public string? LauncherChannel { get; set; }
    public string? MachineName { get; set; }
    public string? ServerProfileCode { get; set; }
    public string? ClientLocaleCode { get; set; }
    public string? InstallRoot { get; set; }
    public string? LaunchRoot { get; set; }
    public string? SelectedRoleName { get; set; }
    public string? LogExcerpt { get; set; }
    /// <summary>
    /// Created empty so extra key-value details can be added without a null check.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();
}

public sealed class LauncherDiagnosticsUploadRequest
{
    /// <summary>
    /// Created as an empty list that events are appended to.
    /// </summary>
    public List<LauncherDiagnosticEventPayload> Events { get; set; } = new();
}

public sealed class LauncherSettings
{
    /// <summary>
    /// Also serves as the initial value of UiSoundVolume.
    /// </summary>
    public const double DefaultUiSoundVolume = 0.32;

    public string? PreferredGameRootPath { get; set; }
    public string? PreferredGameRootPathRu { get; set; }
    /// <summary>
    /// Created empty so it can be added to without a null check.
    /// </summary>
    public Dictionary<string, string> PreferredGameRoots { get; set; } = new();
    public bool? Use64BitClient { get; set; }
    public bool StartOverlayWithGame { get; set; }
    public bool SkipGameLoginScreen { get; set; }
    public bool ForceGameLogin { get; set; }
    public bool StartPresenceWithGame { get; set; }
    public bool UseStaticBackground { get; set; }
    public bool CloseButtonToTray { get; set; }
    public bool CreateDesktopShortcut { get; set; }
    public string SelectedServerProfileCode { get; set; } = "classic";
    public string SelectedClientLocaleCode { get; set; } = "en";
    public string UiLanguage { get; set; } = "en";
    public string PrimaryClientLocaleCode { get; set; } = "en";
    public double? UiMusicVolume { get; set; }
    /// <summary>
    /// The URL defaults come from RespawnBrand, so a new settings object points at the branded
    /// endpoints until values are loaded over them.
    /// </summary>
    public string WebsiteBaseUrl { get; set; } = RespawnBrand.WebsiteBaseUrl;
    public string BackendBaseUrl { get; set; } = RespawnBrand.BackendBaseUrl;
    public string ProcessName { get; set; } = "elementclient";
    public string OverlayDefaultRoute { get; set; } = "/account/";
    public string LauncherHomeRoute { get; set; } = "/";
    public string DiscordApplicationId { get; set; } = "";
    public string DiscordLargeImageKey { get; set; } = "respawn-logo";
    public string DiscordWebsiteButtonLabel { get; set; } = "Go to Website";
    public string DiscordSecondaryButtonLabel { get; set; } = "Join our Discord";
    public string DiscordSecondaryButtonUrl { get; set; } = RespawnBrand.SiteRoot;
    public bool PauseBackgroundWhenInactive { get; set; } = true;
    public bool? DisableLoginNameEnrichmentNetwork { get; set; }
    public double UiSoundVolume { get; set; } = DefaultUiSoundVolume;
    public bool UiMusicEnabled { get; set; } = true;
    public string JsonManifestUrl { get; set; } = RespawnBrand.ClientManifestUrl;
    public string JsonVersionUrl { get; set; } = RespawnBrand.ClientVersionUrl;
    public string? JsonManifestUrlMain { get; set; }
    public string? JsonVersionUrlMain { get; set; }
    public string? JsonManifestUrlMainRu { get; set; }
    public string? JsonVersionUrlMainRu { get; set; }
    public string JsonManifestUrlRu { get; set; } = RespawnBrand.ClientManifestUrlZh;
    public string JsonVersionUrlRu { get; set; } = RespawnBrand.ClientVersionUrlZh;
    public string JsonManifestUrlRussian { get; set; } = RespawnBrand.ClientManifestUrlRu;
    public string JsonVersionUrlRussian { get; set; } = RespawnBrand.ClientVersionUrlRu;
    public string JsonManifestUrlVietnamese { get; set; } = RespawnBrand.ClientManifestUrlVi;
    public string JsonVersionUrlVietnamese { get; set; } = RespawnBrand.ClientVersionUrlVi;
    public string? JsonManifestUrlHighRate { get; set; }
    public string? JsonVersionUrlHighRate { get; set; }
    public string? JsonManifestUrlHighRateRu { get; set; }
    public string? JsonVersionUrlHighRateRu { get; set; }
    public string LauncherUpdateManifestUrl { get; set; } = RespawnBrand.LauncherUpdateManifestUrl;
    public string LauncherReleaseChannel { get; set; } = "stable";
    /// <summary>
    /// Starts empty, with no mirror URLs.
    /// </summary>
    public List<string> MirrorBaseUrls { get; set; } = new();
}

/// <summary>
/// Newtonsoft maps each property to the snake_case JSON key given in its attribute, so
/// "package_url" fills PackageUrl.
/// </summary>
public sealed class LauncherUpdateManifest
{
    [Newtonsoft.Json.JsonProperty("version")]
    public string Version { get; set; } = string.Empty;
    [Newtonsoft.Json.JsonProperty("channel")]
    public string Channel { get; set; } = "stable";
    [Newtonsoft.Json.JsonProperty("package_url")]
    public string PackageUrl { get; set; } = string.Empty;
    [Newtonsoft.Json.JsonProperty("package_sha256")]
    public string? PackageSha256 { get; set; }
    [Newtonsoft.Json.JsonProperty("files_manifest_url")]
    public string? FilesManifestUrl { get; set; }
    [Newtonsoft.Json.JsonProperty("files_manifest_sha256")]
    public string? FilesManifestSha256 { get; set; }
    [Newtonsoft.Json.JsonProperty("release_notes")]
    public string? ReleaseNotes { get; set; }
    [Newtonsoft.Json.JsonProperty("published_at")]
    public DateTimeOffset? PublishedAt { get; set; }
}

/// <summary>
/// Result of an update check; HasUpdate and ErrorMessage are set by the code that builds it, not
/// derived from the other fields here.
/// </summary>
public sealed class LauncherUpdateInfo
{
    public string CurrentVersion { get; init; } = string.Empty;
    public bool IsConfigured { get; init; }
    public bool IsReachable { get; init; }
    public string? AvailableVersion { get; init; }
    public string? Channel { get; init; }
    public string? PackageUrl { get; init; }
    public string? PackageSha256 { get; init; }
    public string? FilesManifestUrl { get; init; }
    public string? FilesManifestSha256 { get; init; }
    public string? ReleaseNotes { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
    public bool HasUpdate { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class LauncherDownloadProgress
{
    public string Stage { get; init; } = "Downloading";
    /// <summary>
    /// Nullable, unlike Percent, so it can be left unset when there is no overall figure.
    /// </summary>
    public double? OverallPercent { get; init; }
    public double Percent { get; init; }
    public long BytesDownloaded { get; init; }
    public long? TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public bool IsResuming { get; init; }
    public bool IsStalled { get; init; }
}

public sealed class LauncherUpdateTraceState
{
    public string CurrentVersion { get; set; } = string.Empty;
    public string TargetVersion { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? PackagePath { get; set; }
    public string? TargetDirectory { get; set; }
    public string? RestartExecutablePath { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Defaults to the creation time of the trace.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? UpdatedAtUtc { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }

    /// <summary>
    /// True when the running version equals the target, ignoring case, and the restart status is
    /// not yet recorded: target "2.1.0" running "2.1.0" with any other status gives true, and once
    /// Status is "launcher-restarted-on-target-version" it gives false; a blank target always gives
    /// false.
    /// </summary>
    public bool ShouldReportCompletion(string runningVersion) =>
        !string.IsNullOrWhiteSpace(TargetVersion)
        && string.Equals(TargetVersion, runningVersion, StringComparison.OrdinalIgnoreCase)
        && !string.Equals(Status, "launcher-restarted-on-target-version", StringComparison.OrdinalIgnoreCase);
}

public sealed class LegacyPatchFeedInfo
{
    /// <summary>
    /// Label and local version read "Unknown" until set.
    /// </summary>
    public string ServerLabel { get; init; } = "Unknown";
    public string BaseUrl { get; init; } = string.Empty;
    public string LocalVersion { get; init; } = "Unknown";
    public string? RemoteVersion { get; init; }
    public string ConfigRootPath { get; init; } = string.Empty;
    public bool AutoUpdatingEnabled { get; init; }
    public int TrackedFileCount { get; init; }
    public bool IsReachable { get; init; }
}
