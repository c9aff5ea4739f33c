/*
 * Part of the main window view model that supplies fixed preview data (special offers and default
 * shop sections), resolves profile avatar and border image sources, launches the game client with
 * an optional one-use login handoff, and drives the launcher lottery panel. Two counters, a
 * revision and an epoch, are read before and after awaits so a slow async step cannot act on
 * settings that changed while it waited. The epoch also works with the gameLoginAttempts registry
 * so InvalidateGameLoginHandoffs can stop any credential delivery still running. The lottery part
 * loads a catalog into spinner and wheel collections, picks a selection, and lets the spin and
 * auto-roll commands share one stop flag and one remaining-roll counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.App.Localization;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;

namespace QuaviRia.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// Builds three fixed preview offers, all marked IsPreview, each running for 14 days from
        /// the current time with a 100 percent popup chance; each offer gets its own reward list.
        /// </summary>
        private static IReadOnlyList<ClassicSpecialOfferSummary> BuildPreviewSpecialOffers()
        {
            // Read once so every offer shares the same start instant, and each end date falls
            // exactly 14 days after it.
            var now = DateTimeOffset.UtcNow;
            // Reward rows shared by all three offers; each row's icon is looked up by its ItemId
            // when BuildRewards runs.
            var rewards = new[]
            {
                new { ItemId = 22343, Amount = 2500, Name = "Anniversary Token" },
                new { ItemId = 23885, Amount = 1, Name = "Legacy Chest" },
                new { ItemId = 24834, Amount = 5, Name = "Ascension Seal" },
                new { ItemId = 24936, Amount = 1, Name = "Radiant Voucher" },
                new { ItemId = 41171, Amount = 10, Name = "Celestial Shard" },
                new { ItemId = 41668, Amount = 1000, Name = "Petal Essence" },
                new { ItemId = 49370, Amount = 1, Name = "Celebration Relic" }
            };

            // ToList creates a new list on each call, so the three offers never hold the same list
            // instance.
            List<ClassicSpecialOfferRewardSummary> BuildRewards()
            {
                return rewards.Select(item => new ClassicSpecialOfferRewardSummary
                {
                    Id = item.ItemId,
                    Amount = item.Amount,
                    Name = item.Name,
                    IconUrl = BuildPreviewSpecialOfferItemIconSource(item.ItemId),
                }).ToList();
            }

            // Totals equal base plus bonus: 6500 + 6500 = 13000 for the first offer and 3000 +
            // 3999 = 6999 for the other two; ValueLabel is display text only and is not computed
            // from these.
            return new[]
            {
                new ClassicSpecialOfferSummary
                {
                    Id = 700001,
                    CampaignId = 700,
                    CampaignName = "Last Light of May",
                    CampaignCadence = "seasonal",
                    Title = "Last Light of May",
                    Subtitle = "Limited-time end-of-May bundle",
                    Description = "A preview of the Last Light of May limited-time value bundle inside the launcher.",
                    ValueLabel = "10000% Value",
                    BadgeText = "Best Deal",
                    LimitedText = "Limited time - 14 days",
                    BackgroundImage = "special-offer-7.png",
                    DeliveryMode = "both",
                    PriceUsd = 50m,
                    DisplayOrder = 1,
                    TotalTiers = 5,
                    BaseCreditAmount = 6500d,
                    BonusBloodLumen = 6500d,
                    BonusJadens = 6500d,
                    TotalBloodLumen = 13000d,
                    TotalJadens = 13000d,
                    BonusItems = BuildRewards(),
                    StartDateUtc = now,
                    EndDateUtc = now.AddDays(14),
                    PopupChancePercent = 100,
                    IsPreview = true,
                },
                new ClassicSpecialOfferSummary
                {
                    Id = 800001,
                    CampaignId = 800,
                    CampaignName = "Heavenly Treasure Vault",
                    CampaignCadence = "seasonal",
                    Title = "Heavenly Treasure Vault",
                    Subtitle = "Limited vault treasure bundle",
                    Description = "A preview of the Heavenly Treasure Vault limited vault offer inside the launcher.",
                    ValueLabel = "9000% Value",
                    BadgeText = "Best Deal",
                    LimitedText = "Limited vault - 14 days",
                    BackgroundImage = "special-offer-8.png",
                    DeliveryMode = "both",
                    PriceUsd = 30m,
                    DisplayOrder = 2,
                    TotalTiers = 5,
                    BaseCreditAmount = 3000d,
                    BonusBloodLumen = 3999d,
                    BonusJadens = 3999d,
                    TotalBloodLumen = 6999d,
                    TotalJadens = 6999d,
                    BonusItems = BuildRewards(),
                    StartDateUtc = now,
                    EndDateUtc = now.AddDays(14),
                    PopupChancePercent = 100,
                    IsPreview = true,
                },
                new ClassicSpecialOfferSummary
                {
                    Id = 900001,
                    CampaignId = 900,
                    CampaignName = "Sunsational Treasure Vault",
                    CampaignCadence = "seasonal",
                    Title = "Sunsational Treasure Vault",
                    Subtitle = "Summer Paradise Vault",
                    Description = "A preview of the Sunsational Treasure Vault summer bundle inside the launcher.",
                    ValueLabel = "9000% Value",
                    BadgeText = "Best Deal",
                    LimitedText = "Limited vault - 14 days",
                    BackgroundImage = "special-offer-9.png",
                    DeliveryMode = "both",
                    PriceUsd = 30m,
                    DisplayOrder = 3,
                    TotalTiers = 5,
                    BaseCreditAmount = 3000d,
                    BonusBloodLumen = 3999d,
                    BonusJadens = 3999d,
                    TotalBloodLumen = 6999d,
                    TotalJadens = 6999d,
                    BonusItems = BuildRewards(),
                    StartDateUtc = now,
                    EndDateUtc = now.AddDays(14),
                    PopupChancePercent = 100,
                    IsPreview = true,
                }
            };
        }

        /// <summary>
        /// Returns five fixed sections in display order; the constructor arguments are positional,
        /// so their order must match LauncherShopSectionOption's parameter list.
        /// </summary>
        private static IReadOnlyList<QuaviRia.App.Shop.LauncherShopSectionOption> BuildDefaultShopSections()
        {
            return new[]
            {
                new QuaviRia.App.Shop.LauncherShopSectionOption(
                    "remedy",
                    "Remedy",
                    "Remedy Shop",
                    "Essential items for your health and well-being",
                    "lumen",
                    "Assets/Modules/remedy-icon.png",
                    new[] { "Remedy" },
                    new[] { "Health", "Spirit", "Energy" }),
                new QuaviRia.App.Shop.LauncherShopSectionOption(
                    "aid",
                    "Aid",
                    "Aid Shop",
                    "Helpful items for storage, travel, refining, and pets",
                    "lumen",
                    "Assets/Modules/stash.png",
                    new[] { "Aid" },
                    new[] { "Storage", "Refinery", "Teleport", "Pet" }),
                new QuaviRia.App.Shop.LauncherShopSectionOption(
                    "material",
                    "Material",
                    "Material Shop",
                    "Esper, skill, and fashion materials from the live website catalog",
                    "lumen",
                    "Assets/Modules/material.png",
                    new[] { "Material" },
                    new[] { "Esper", "Skill", "Fashion" }),
                new QuaviRia.App.Shop.LauncherShopSectionOption(
                    "gold",
                    "Gold",
                    "Gold Shop",
                    "Bank notes and classic utility stock paid directly with gold",
                    "gold",
                    "Assets/Modules/gold.png",
                    new[] { "Gold" },
                    new[] { "Bank Notes", "Other" }),
                new QuaviRia.App.Shop.LauncherShopSectionOption(
                    "pvp",
                    "PvP Token",
                    "PvP Token Shop",
                    "Spend event tokens earned by your selected character",
                    "pvp_event_token",
                    "Assets/Modules/pvp.png",
                    new[] { "PvP" },
                    new[] { "Events", "Other" })
            };
        }

        /// <summary>
        /// Resolves the avatar in priority order: a null account gets the bundled logo; an explicit
        /// non-"discord" picture choice wins next; then the Discord avatar; then any stored base64
        /// image; and finally an empty string when none of these exists.
        /// </summary>
        private static string BuildProfileAvatarSource(ClassicAccountSummary? account)
        {
            if (account is null)
            {
                return "Assets/Respawn/respawn-logo.png";
            }

            // The stored base64 image is used only when the choice is "uploaded" or has no dot.
            // For example, "avatar3.png" always builds a catalog URL even if base64 data exists,
            // and "uploaded" with no base64 data falls through to a catalog URL built from the
            // value "uploaded".
            if (!string.IsNullOrWhiteSpace(account.SelectedPicture) && account.SelectedPicture != "discord")
            {
                if (!string.IsNullOrWhiteSpace(account.ProfileImageBase64) && (account.SelectedPicture == "uploaded" || !account.SelectedPicture.Contains('.')))
                {
                    return account.ProfileImageBase64!;
                }

                return QuaviRia.App.Identity.LauncherIdentityCatalog.BuildProfilePictureUrl(
                    QuaviRia.Core.Infrastructure.RespawnBrand.WebsiteBaseUrl,
                    account.SelectedPicture);
            }

            // Reached only when the picture choice is blank or exactly "discord".
            var discordAvatar = BuildDiscordAvatarUrl(account.DiscordId, account.DiscordAvatarUrl);
            if (!string.IsNullOrWhiteSpace(discordAvatar))
            {
                return discordAvatar;
            }

            if (!string.IsNullOrWhiteSpace(account.ProfileImageBase64))
            {
                return account.ProfileImageBase64!;
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank or null border values fall back to "1"; other values are trimmed first, so " 4 "
        /// is passed to the catalog as "4".
        /// </summary>
        private static string BuildProfileBorderSource(string? borderValue)
        {
            var value = string.IsNullOrWhiteSpace(borderValue)
                ? "1"
                : borderValue.Trim();

            return QuaviRia.App.Identity.LauncherIdentityCatalog.BuildBorderUrl(
                QuaviRia.Core.Infrastructure.RespawnBrand.WebsiteBaseUrl,
                value);
        }

        /// <summary>
        /// Returns null when there is no Discord id. Avatar values that are already http, https or
        /// data URIs are returned unchanged. A blank avatar gives a default embed avatar, and any
        /// other value is treated as an avatar hash on the CDN at size 256.
        /// </summary>
        private static string? BuildDiscordAvatarUrl(string? discordId, string? avatarValue)
        {
            if (string.IsNullOrWhiteSpace(discordId))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(avatarValue)
                && (avatarValue.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || avatarValue.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    || avatarValue.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
            {
                return avatarValue;
            }

            if (string.IsNullOrWhiteSpace(avatarValue))
            {
                try
                {
                    // BigInteger parses an id of any digit length; a non-numeric id throws and is
                    // caught below, giving default avatar 0.
                    var snowflake = BigInteger.Parse(discordId);
                    // Worked example: id "4194304" shifted right by 22 bits is 1, and 1 % 6 is 1,
                    // so the result is avatars/1.png; for any non-negative id the index lies from
                    // 0 to 5.
                    var defaultAvatarIndex = (int)((snowflake >> 22) % 6);
                    return $"https://cdn.discordapp.com/embed/avatars/{defaultAvatarIndex}.png";
                }
                catch
                {
                    return "https://cdn.discordapp.com/embed/avatars/0.png";
                }
            }

            // Hashes that begin with "a_" get a .gif extension and all other hashes get .png.
            var extension = avatarValue.StartsWith("a_", StringComparison.OrdinalIgnoreCase) ? "gif" : "png";
            return $"https://cdn.discordapp.com/avatars/{discordId}/{avatarValue}.{extension}?size=256";
        }

        /// <summary>
        /// Each call takes a new revision number before its await; the result is written only if no
        /// later call started in the meantime, so a slow earlier check cannot overwrite a newer
        /// answer. With no install, or in connected preview, the flag becomes false without any
        /// check.
        /// </summary>
        private async Task RefreshGameLoginSkipAvailabilityAsync()
        {
            var revision = Interlocked.Increment(ref gameLoginAvailabilityRevision);
            var install = SelectedInstall;
            var supported = false;
            if (install is not null && !App.IsConnectedPreview)
            {
                try
                {
                    supported = await GameLoginCompatibility.SupportsAsync(
                        install.ResolveLaunchExecutable(Use64BitClient),
                        SelectedClientLocaleCode,
                        GameLoginCompatibility.CurrentClients);
                }
                catch (Exception)
                {
                    // Any failure in the compatibility check is treated as unsupported rather than
                    // surfacing an error.
                    supported = false;
                }
            }

            if (revision == Volatile.Read(ref gameLoginAvailabilityRevision))
            {
                IsGameLoginSkipAvailable = supported;
            }
        }

        /// <summary>
        /// Bumping the epoch makes the staleness check inside each pending DeliverAsync fail, and
        /// the loop also cancels every registered token. An attempt that is finishing may already
        /// have disposed its token source, which is why ObjectDisposedException is ignored.
        /// </summary>
        private void InvalidateGameLoginHandoffs()
        {
            Interlocked.Increment(ref gameLoginEpoch);
            foreach (var attempt in gameLoginAttempts.Values)
            {
                try
                {
                    attempt.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// The executable counts as 64-bit whenever the resolver returned anything other than
        /// ElementClientPath. The handoff path is used only when every condition below holds;
        /// otherwise the client starts with a null handoff argument.
        /// </summary>
        private async Task<Process?> LaunchWithOptionalGameLoginAsync(GameInstallInfo install)
        {
            var executablePath = install.ResolveLaunchExecutable(Use64BitClient);
            var use64Bit = !string.Equals(executablePath, install.ElementClientPath, StringComparison.OrdinalIgnoreCase);
            if (Use64BitClient && !use64Bit)
            {
                AddLog("elementclient64.exe is not available here; starting the 32-bit client.");
            }

            // The epoch is captured before the awaited compatibility check and compared again
            // after it, so an invalidation during the await sends this launch to the normal path.
            var epoch = Volatile.Read(ref gameLoginEpoch);
            // The username is lowercased with invariant rules before it is validated and
            // delivered.
            var username = AccountSummary?.Username?.ToLowerInvariant();
            var password = _currentLauncherPassword;
            var forceLogin = ForceGameLogin;
            // The cheap flag checks come first and short-circuit before the async compatibility
            // check runs; the epoch comparison comes last so it sees any change made during that
            // await.
            if (SkipGameLoginScreen
                && IsAuthenticated
                && !App.IsConnectedPreview
                && SelectedServerProfileCode == "classic"
                && username is not null
                && password is not null
                && GameLoginHandoff.ValidInputs(username, password)
                && await GameLoginCompatibility.SupportsAsync(executablePath, SelectedClientLocaleCode, GameLoginCompatibility.CurrentClients)
                && epoch == Volatile.Read(ref gameLoginEpoch))
            {
                GameLoginHandoff? handoff = null;
                try
                {
                    // If creating the handoff throws IOException, the client starts at the normal
                    // login with no handoff argument and no fallback log entry.
                    handoff = new GameLoginHandoff();
                }
                catch (IOException)
                {
                    return await _gameLaunchService.LaunchGameAsync(install, "console:1", CancellationToken.None, null, use64Bit);
                }

                Process? process;
                // If the launch throws, the handoff is disposed before the exception is rethrown;
                // a null process also disposes it and returns null.
                try
                {
                    process = await _gameLaunchService.LaunchGameAsync(install, "console:1", CancellationToken.None, handoff.LaunchArgument, use64Bit);
                }
                catch
                {
                    handoff?.Dispose();
                    throw;
                }

                if (process is null)
                {
                    handoff.Dispose();
                    return null;
                }

                // A fresh key and token source are registered so InvalidateGameLoginHandoffs can
                // cancel this delivery. The finishing task is started without being awaited, so
                // the process is returned at once and that task takes over disposal of the handoff
                // and the token source.
                AddLog("Game login: one-use native handoff started.");
                var registrationKey = Guid.NewGuid();
                var cancellation = new CancellationTokenSource();
                gameLoginAttempts[registrationKey] = cancellation;
                _ = FinishGameLoginHandoffAsync(registrationKey, handoff, process, username, password, epoch, cancellation, forceLogin);
                return process;
            }

            // Reached both when skipping was not requested and when one of the handoff conditions
            // failed; the log is written only in the second case.
            if (SkipGameLoginScreen)
            {
                AddLog("Game login: normal login fallback; session or exact-build admission unavailable. Sign into the launcher and verify the client files.");
            }

            return await _gameLaunchService.LaunchGameAsync(install, "console:1", CancellationToken.None, null, use64Bit);
        }

        /// <summary>
        /// Delivers the credentials once to the started process. The lambda lets DeliverAsync stop
        /// if the epoch moves on, and the token allows direct cancellation. Exceptions are
        /// swallowed because nothing awaits this task.
        /// </summary>
        private async Task FinishGameLoginHandoffAsync(
            Guid registrationKey,
            GameLoginHandoff handoff,
            Process process,
            string username,
            string password,
            long epoch,
            CancellationTokenSource cancellation,
            bool forceLogin)
        {
            try
            {
                var result = await handoff.DeliverAsync(
                    process,
                    username,
                    password,
                    () => Volatile.Read(ref gameLoginEpoch) == epoch,
                    cancellation.Token,
                    forceLogin);
                // Any result other than Submitted is logged as falling back to the normal login;
                // no retry is attempted.
                AddLog(result == GameLoginHandoffResult.Submitted
                    ? "Game login: submitted once; authentication result remains in the game."
                    : "Game login: handoff ended at normal login; no automatic retry.");
            }
            catch
            {
            }
            finally
            {
                // Unregistering comes before disposal so Invalidate is less likely to reach a
                // source that is already disposed.
                gameLoginAttempts.TryRemove(registrationKey, out _);
                handoff.Dispose();
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Loads saved settings and applies their UI language, unless the user changed the language
        /// while the load was running; in that case the loaded settings are dropped entirely,
        /// including _settings. IO, permission and JSON errors leave the current state unchanged,
        /// while other exceptions propagate.
        /// </summary>
        public async Task LoadFixtureLanguageAsync()
        {
            var selectionAtStart = SelectedUiLanguage;
            try
            {
                var settings = await _settingsService.LoadAsync();
                if (SelectedUiLanguage != selectionAtStart)
                {
                    return;
                }
                _settings = settings;
                SelectedUiLanguage = LauncherLanguage.Normalize(settings.UiLanguage);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
            }
        }

        public string LauncherLottoHeaderIconSource => "Assets/Lottery/lotteries.png";

        /// <summary>
        /// Total is quantity times price; for example, 10 at price 150 shows "Spin 10 for 1,500",
        /// with the group separator taken from the current culture. With no selection the price is
        /// 0 and the default Spin wording is used. While a roll is running, the button reads Stop,
        /// with the remaining count shown when more than one roll is left.
        /// </summary>
        public string LauncherLottoSpinButtonText
        {
            get
            {
                var quantity = GetLauncherLotteryQuantity();
                var total = quantity * (SelectedLauncherLottery?.Price ?? 0);
                if (IsLauncherLottoSpinning || IsLauncherLottoAutoRolling)
                {
                    return LauncherLottoAutoRollRemaining <= 1 ? "Stop" : $"Stop ({LauncherLottoAutoRollRemaining} left)";
                }

                return SelectedLauncherLottery?.VisualStyle switch
                {
                    LauncherLotteryVisualStyle.TreasureChest => $"Open {quantity} for {total:N0}",
                    LauncherLotteryVisualStyle.Crane => $"Summon {quantity} for {total:N0}",
                    _ => $"Spin {quantity} for {total:N0}",
                };
            }
        }

        /// <summary>
        /// Uses the same Stop wording as the spin button while rolling; otherwise the label depends
        /// on the visual style and defaults to "Auto Roll".
        /// </summary>
        public string LauncherLottoAutoRollButtonText
        {
            get
            {
                var quantity = GetLauncherLotteryQuantity();
                if (IsLauncherLottoSpinning || IsLauncherLottoAutoRolling)
                {
                    return LauncherLottoAutoRollRemaining <= 1 ? "Stop" : $"Stop ({LauncherLottoAutoRollRemaining} left)";
                }

                return SelectedLauncherLottery?.VisualStyle switch
                {
                    LauncherLotteryVisualStyle.TreasureChest => $"Auto Open x{quantity}",
                    LauncherLotteryVisualStyle.Crane => $"Auto Summon x{quantity}",
                    _ => $"Auto Roll x{quantity}",
                };
            }
        }

        /// <summary>
        /// These bindings fall back to bundled assets and placeholder text when no lottery is
        /// selected.
        /// </summary>
        public string LauncherLottoCoinIconSource => SelectedLauncherLottery?.CurrencyIconSource ?? "Assets/Lottery/lumen.png";

        public string LauncherLottoHeroImageSource => SelectedLauncherLottery?.HeroImageSource ?? "Assets/Lottery/bit-of-all.png";

        public string LauncherLottoPreviewFrameSource => SelectedLauncherLottery?.FrameImageSource ?? "Assets/Lottery/slot-pic-1.png";

        public string LauncherLottoDescriptionText => SelectedLauncherLottery?.Description ?? "Select a sacred lottery to preview its surface.";

        public string LauncherLottoRarityText => SelectedLauncherLottery?.RarityLabel ?? "Rare";

        public int LauncherLottoPrice => SelectedLauncherLottery?.Price ?? 0;

        /// <summary>
        /// With no selection every style flag is false; otherwise only the flag matching the
        /// selected style is true.
        /// </summary>
        public bool IsLauncherSlotMachineStyle => SelectedLauncherLottery?.VisualStyle == LauncherLotteryVisualStyle.SlotMachine;

        public bool IsLauncherWheelStyle => SelectedLauncherLottery?.VisualStyle == LauncherLotteryVisualStyle.Wheel;

        public bool IsLauncherTreasureChestStyle => SelectedLauncherLottery?.VisualStyle == LauncherLotteryVisualStyle.TreasureChest;

        public bool IsLauncherCraneStyle => SelectedLauncherLottery?.VisualStyle == LauncherLotteryVisualStyle.Crane;

        public bool IsLauncherCultivatorStyle => SelectedLauncherLottery?.VisualStyle == LauncherLotteryVisualStyle.Cultivator;

        public bool HasLauncherLotterySelection => SelectedLauncherLottery is not null;

        public bool HasLauncherLottoWinningReward => LauncherLottoWinningReward is not null;

        /// <summary>
        /// Seeds the local catalog only when both collections are empty, so a catalog already
        /// loaded is never replaced; the first spinner entry becomes the selection.
        /// </summary>
        private void InitializeLauncherLotteryPreview()
        {
            if (LauncherSpinnerLotteries.Count > 0 || LauncherWheelLotteries.Count > 0)
            {
                return;
            }

            ApplyLauncherLotteryCatalog(CreateLauncherLotteryCatalog(), preserveSelection: false);
        }

        /// <summary>
        /// Null selections are ignored, and so are changes during a spin or auto-roll, so a running
        /// roll keeps the lottery it started with.
        /// </summary>
        [RelayCommand]
        private void SelectLauncherLottery(LauncherLotteryDefinition? lottery)
        {
            if (lottery is null || IsLauncherLottoSpinning || IsLauncherLottoAutoRolling)
            {
                return;
            }

            SelectedLauncherLottery = lottery;
        }

        /// <summary>
        /// Replaces whatever catalog is shown with the local one and resets the status prompt.
        /// </summary>
        private void ResetLauncherLotteriesForSignedOutState()
        {
            ApplyLauncherLotteryCatalog(CreateLauncherLotteryCatalog(), preserveSelection: false);
            LauncherLottoStatusText = "Choose a sacred lottery.";
        }

        /// <summary>
        /// Any lottery whose group is not Spinner goes into the wheel collection. The selection
        /// falls back in order: same Id, same normalized name, first spinner, then first wheel.
        /// </summary>
        private void ApplyLauncherLotteryCatalog(IEnumerable<LauncherLotteryDefinition> lotteries, bool preserveSelection)
        {
            var ordered = lotteries.ToList();
            // The previous identity is read before the collections are cleared and the selection
            // is reassigned.
            var previousId = preserveSelection ? SelectedLauncherLottery?.Id : null;
            var previousName = preserveSelection ? NormalizeLotteryName(SelectedLauncherLottery?.Name) : string.Empty;

            LauncherSpinnerLotteries.Clear();
            LauncherWheelLotteries.Clear();
            foreach (var lottery in ordered)
            {
                if (lottery.Group == LauncherLotteryGroup.Spinner)
                {
                    LauncherSpinnerLotteries.Add(lottery);
                }
                else
                {
                    LauncherWheelLotteries.Add(lottery);
                }
            }

            var selected = ordered.FirstOrDefault(lottery => lottery.Id == previousId)
                ?? ordered.FirstOrDefault(lottery => NormalizeLotteryName(lottery.Name) == previousName)
                ?? LauncherSpinnerLotteries.FirstOrDefault()
                ?? LauncherWheelLotteries.FirstOrDefault();

            SelectedLauncherLottery = selected;
            if (selected is null)
            {
                // An empty catalog clears transient roll state, shows a notice and refreshes the
                // computed bindings here, because there is no selection left to drive them.
                ClearLauncherLotteryTransientState(true);
                LauncherLottoStatusText = "No sacred lotteries are available right now.";
                RefreshLauncherLotteryComputedState();
            }
        }

        /// <summary>
        /// Backend summaries that map to null are dropped. If none remain, the current catalog is
        /// kept and a log entry is written instead of emptying the panel.
        /// </summary>
        private void ApplyBackendLauncherLotteries(IReadOnlyList<ClassicLotterySummary> lotteries)
        {
            var ordered = lotteries
                .Select(MapClassicLotteryToLauncherLottery)
                .Where(lottery => lottery is not null)
                .Select(lottery => lottery!)
                .ToList();

            if (ordered.Count == 0)
            {
                AddLog("Lottery refresh returned no visible lotteries.");
                return;
            }

            ApplyLauncherLotteryCatalog(ordered, preserveSelection: true);
        }

        [RelayCommand]
        private void ToggleLauncherLottoDescription()
        {
            IsLauncherLottoDescriptionExpanded = !IsLauncherLottoDescriptionExpanded;
        }

        [RelayCommand]
        private void ToggleLauncherLottoRates()
        {
            IsLauncherLottoRatesExpanded = !IsLauncherLottoRatesExpanded;
        }

        /// <summary>
        /// Gates both roll commands: a selection, a signed-in state and a non-blank access token
        /// are all required. The command bodies check the selection and token again because state
        /// can change before they run.
        /// </summary>
        private bool CanSpinLauncherLotto()
        {
            return SelectedLauncherLottery is not null && IsAuthenticated && !string.IsNullOrWhiteSpace(_classicAccessToken);
        }

        [RelayCommand(CanExecute = nameof(CanSpinLauncherLotto))]
        private async Task SpinLauncherLottoAsync()
        {
            if (SelectedLauncherLottery is null || string.IsNullOrWhiteSpace(_classicAccessToken))
            {
                return;
            }

            // Pressing the button again while rolling only requests a stop; the roll in progress
            // still finishes.
            if (IsLauncherLottoSpinning || IsLauncherLottoAutoRolling)
            {
                IsLauncherLottoStopRequested = true;
                LauncherLottoStatusText = "Stopping after the current sacred roll.";
                return;
            }

            IsLauncherLottoStopRequested = false;
            // Setting remaining to 1 makes the button show "Stop" during the single roll. That
            // roll buys the whole chosen quantity at once as roll 1 of 1.
            LauncherLottoAutoRollRemaining = 1;
            await RunLauncherLotterySpinAsync(SelectedLauncherLottery, GetLauncherLotteryQuantity(), isAutoRoll: false, 1, 1);
            LauncherLottoAutoRollRemaining = 0;
        }

        /// <summary>
        /// Runs the chosen quantity as separate one-item rolls; for example, a quantity of 5 makes
        /// five calls, and the remaining count drops 4, 3, 2, 1, 0.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSpinLauncherLotto))]
        private async Task AutoRollLauncherLottoAsync()
        {
            if (SelectedLauncherLottery is null || string.IsNullOrWhiteSpace(_classicAccessToken))
            {
                return;
            }

            if (IsLauncherLottoSpinning || IsLauncherLottoAutoRolling)
            {
                IsLauncherLottoStopRequested = true;
                LauncherLottoStatusText = "Stopping after the current sacred roll.";
                return;
            }

            var rolls = GetLauncherLotteryQuantity();
            IsLauncherLottoAutoRolling = true;
            IsLauncherLottoStopRequested = false;
            LauncherLottoAutoRollRemaining = rolls;

            try
            {
                // The stop flag is checked before each roll, and the selection is checked again
                // because it may be cleared by a catalog reset during the awaits.
                for (var rollIndex = 1; rollIndex <= rolls && !IsLauncherLottoStopRequested; rollIndex++)
                {
                    if (SelectedLauncherLottery is null)
                    {
                        break;
                    }

                    await RunLauncherLotterySpinAsync(SelectedLauncherLottery, 1, isAutoRoll: true, rollIndex, rolls);
                    LauncherLottoAutoRollRemaining = Math.Max(0, rolls - rollIndex);
                    if (rollIndex < rolls && !IsLauncherLottoStopRequested)
                    {
                        // A 50 ms pause between rolls, skipped after the last roll or once a stop
                        // is requested.
                        await Task.Delay(50);
                    }
                }
            }
            finally
            {
                // Resets all auto-roll state even if a roll throws, so the buttons return to their
                // idle labels.
                IsLauncherLottoAutoRolling = false;
                IsLauncherLottoStopRequested = false;
                LauncherLottoAutoRollRemaining = 0;
            }
        }
    }
}
