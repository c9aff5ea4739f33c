/*
 * Runs a lottery spin on the launcher screen. It buys a roll through the classic API service,
 * decides which reward to feature, and plays a timed preview animation chosen by the lottery's
 * visual style. The result is then reported through status text, a toast and account and stash
 * refreshes. The animations share observable state with the view: three three-row slot reels,
 * twelve wheel slots, five crane cards, burst items and the shaking and lightning flags.
 * InitializePreviewForLottery fills that state before each spin, and the spin's finally block
 * resets the flags. Static helpers map catalog summaries into launcher definitions and rewards,
 * rank rarities, and pick style and artwork from keywords in the simplified lottery name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using QuaviRia.App.Services;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using Microsoft.Web.WebView2.Core;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Performs one purchased roll and its animation; auto-roll callers pass rollIndex and
    /// totalRolls as a 1-based position such as 3 of 10, which only affects the status wording and
    /// how often the stash is refreshed.
    /// </summary>
    private async Task RunLauncherLotterySpinAsync(LauncherLotteryDefinition lottery, int requestedQuantity, bool isAutoRoll, int rollIndex, int totalRolls)
    {
        // Re-entrant calls while a spin is in progress, and calls without a session token, return
        // silently without buying anything.
        if (IsLauncherLottoSpinning || string.IsNullOrWhiteSpace(_classicAccessToken))
        {
            return;
        }

        // The spinning flag is raised before any await so a second click during the purchase hits
        // the guard above; the finally block is the only place that lowers it.
        IsLauncherLottoSpinning = true;
        // The previous winning reward is cleared here and set again only after the animation
        // succeeds, so on failure no stale prize stays displayed.
        ClearLauncherLotteryTransientState(clearWinningReward: true);
        // All three preview kinds are populated regardless of style, so whichever view the style
        // selects already has content before the API call returns.
        InitializePreviewForLottery(lottery);

        try
        {
            StatusHeadline = isAutoRoll
                ? $"Rolling {lottery.Name} {rollIndex}/{totalRolls}..."
                : $"Rolling {lottery.Name}...";

            // A failure here skips the animation and goes straight to the catch block, which shows
            // the exception message as status, log entry and error toast.
            var spinResult = await _classicApiService.BuyLotteryAsync(_settings, _classicAccessToken, lottery.Id, requestedQuantity);
            // The featured reward is the server's winning item if it maps, else the first mappable
            // item in the result, else a reward picked from the lottery's own list, so an
            // animation always has something to land on.
            var winningReward = ToLauncherLotteryReward(spinResult.WinningItem)
                ?? spinResult.Items.Select(ToLauncherLotteryReward).FirstOrDefault(item => item != null)
                ?? PickLauncherLotteryReward(lottery.Items);

            // Jackpot is judged on the rarest item returned, not only the featured one; if the
            // server returned no items, the featured reward's rarity is used instead.
            var jackpot = IsLauncherLotteryJackpot(GetHighestLotteryRarity(spinResult.Items, winningReward.Rarity));
            // Each case awaits its whole animation, so the result text and toast below appear only
            // after the preview finishes; a style matching no case plays no animation.
            switch (lottery.VisualStyle)
            {
                case LauncherLotteryVisualStyle.SlotMachine:
                    await RunSlotMachinePreviewAsync(lottery, winningReward, jackpot);
                    break;

                case LauncherLotteryVisualStyle.Wheel:
                    await RunWheelPreviewAsync(lottery, winningReward, jackpot);
                    break;

                case LauncherLotteryVisualStyle.TreasureChest:
                    await RunTreasureChestPreviewAsync(winningReward, requestedQuantity, jackpot);
                    break;

                case LauncherLotteryVisualStyle.Crane:
                    await RunCranePreviewAsync(lottery, winningReward, jackpot);
                    break;

                case LauncherLotteryVisualStyle.Cultivator:
                    await RunCultivatorPreviewAsync(winningReward, requestedQuantity, jackpot);
                    break;
            }

            LauncherLottoWinningReward = winningReward;
            // Three wordings: auto rolls show their position, manual multi-quantity buys call the
            // reward "featured", and single buys say "Won".
            LauncherLottoStatusText = isAutoRoll
                ? $"{lottery.Name} roll {rollIndex}/{totalRolls} resolved to {winningReward.AmountText} {winningReward.Name}."
                : requestedQuantity > 1
                    ? $"Resolved x{requestedQuantity} {lottery.Name} rolls. Featured reward: {winningReward.AmountText} {winningReward.Name}."
                    : $"Won {winningReward.AmountText} {winningReward.Name}.";
            // The server message is preferred when present; the toast previews every returned
            // item, or only the featured reward when the server returned none.
            ShowSuccessToast(
                "Lottery Prize",
                string.IsNullOrWhiteSpace(spinResult.Message)
                    ? $"{winningReward.AmountText} {winningReward.Name} moved to stash."
                    : spinResult.Message,
                winningReward.IconSource,
                spinResult.Items.Count > 0
                    ? spinResult.Items.Select(item => BuildToastItemPreview(item.Name, item.IconUrl, item.Quantity))
                    : [BuildToastItemPreview(winningReward.Name, winningReward.IconSource, winningReward.Amount)]);

            await SafeRefreshAccountSummaryAsync("Lottery spin");
            // Manual rolls always refresh the stash; an auto run refreshes only on every fifth
            // roll, its last roll, or when a stop was requested, e.g. a run of 12 refreshes after
            // rolls 5, 10 and 12.
            if (!isAutoRoll || rollIndex == totalRolls || rollIndex % 5 == 0 || IsLauncherLottoStopRequested)
            {
                await RefreshStashIfStaleAsync(TimeSpan.Zero);
            }
        }
        catch (Exception ex)
        {
            LauncherLottoStatusText = ex.Message;
            AddLog($"Launcher lottery spin failed: {ex.Message}");
            ShowErrorToast("Lottery Failed", ex.Message, "Assets/Lottery/lotteries.png");
        }
        finally
        {
            // These flags are reset even after an exception, but LauncherLottoWinningReward is
            // deliberately left as set so the won prize stays visible until the next spin.
            IsLauncherLottoSpinning = false;
            IsLauncherLottoShaking = false;
            IsLauncherLottoLightningVisible = false;
            StatusHeadline = "Launcher deck synchronized.";
        }
    }

    /// <summary>
    /// Spins all three reels through sixteen frames of random rewards and reveals the outcome on
    /// the last frame, then marks the centre line and adds the burst.
    /// </summary>
    private async Task RunSlotMachinePreviewAsync(LauncherLotteryDefinition lottery, LauncherLotteryReward winningReward, bool jackpot)
    {
        UiSoundService.Shared.PlayLotterySpinStart();

        // Steps 0 to 10 wait 72 ms and steps 11 to 15 wait 130 ms, so the last five frames visibly
        // slow the reels before the reveal.
        for (var step = 0; step < 16; step++)
        {
            if (step == 15)
            {
                // The centre reel always shows the winning reward in its middle row; the side
                // reels show it too only on a jackpot, otherwise a near-miss reward.
                ReplaceCollection(LauncherLottoLeftReel, BuildSlotMachineRevealReel(lottery, winningReward, jackpot, isCenterReel: false));
                ReplaceCollection(LauncherLottoCenterReel, BuildSlotMachineRevealReel(lottery, winningReward, jackpot, isCenterReel: true));
                ReplaceCollection(LauncherLottoRightReel, BuildSlotMachineRevealReel(lottery, winningReward, jackpot, isCenterReel: false));
            }
            else
            {
                ReplaceCollection(LauncherLottoLeftReel, BuildReelItems(lottery, null));
                ReplaceCollection(LauncherLottoCenterReel, BuildReelItems(lottery, null));
                ReplaceCollection(LauncherLottoRightReel, BuildReelItems(lottery, null));
            }

            UiSoundService.Shared.PlayLotteryReelLand();
            await Task.Delay(step >= 11 ? 130 : 72);
        }

        // The index check protects against a centre reel with fewer than two rows; row 1 is the
        // middle line built by the reel builders.
        if (LauncherLottoCenterReel.Count > 1)
        {
            LauncherLottoCenterReel[1].IsWinning = true;
        }

        if (jackpot)
        {
            IsLauncherLottoShaking = true;
        }

        UiSoundService.Shared.PlayLotterySlotWin();
        if (jackpot)
        {
            await Task.Delay(110);
            UiSoundService.Shared.PlayLotteryWin(jackpot: true);
        }

        // The burst ring uses five copies of the reward on a jackpot and three otherwise.
        AddLauncherLotteryBurst(winningReward, burstCount: jackpot ? 5 : 3, radiusX: 136, radiusY: 92);
        await Task.Delay(680);
    }

    /// <summary>
    /// Moves a highlight around the twelve wheel slots for two full laps plus the distance to the
    /// winning slot, so the highlight stops exactly on it.
    /// </summary>
    private async Task RunWheelPreviewAsync(LauncherLotteryDefinition lottery, LauncherLotteryReward winningReward, bool jackpot)
    {
        PopulateWheelPreview(lottery);
        // PopulateWheelPreview always builds twelve slots when it returns, so this exit only
        // matters if the collection ends up empty.
        if (LauncherWheelPreviewSlots.Count == 0)
        {
            return;
        }

        UiSoundService.Shared.PlayLotterySpinStart();

        // The lower bound of 1 keeps the win off slot 0, the top-prize slot; the chosen slot's
        // contents are overwritten with the actual reward so the wheel shows what was won.
        var winningIndex = Random.Shared.Next(1, LauncherWheelPreviewSlots.Count);
        LauncherWheelPreviewSlots[winningIndex].ApplyReward(winningReward);

        // With twelve slots and winningIndex 5, totalSteps is 29; the last step gives liveIndex 29
        // % 12 = 5, landing on the winner.
        var totalSteps = (LauncherWheelPreviewSlots.Count * 2) + winningIndex;
        for (var step = 0; step <= totalSteps; step++)
        {
            var liveIndex = step % LauncherWheelPreviewSlots.Count;
            foreach (var slot in LauncherWheelPreviewSlots)
            {
                slot.IsHighlighted = slot.Index == liveIndex;
                slot.IsWinning = false;
            }

            UiSoundService.Shared.PlayLotteryReelLand();
            // The final lap plus one step runs at 122 ms instead of 56 ms; for totalSteps 29 that
            // is steps 17 to 29.
            await Task.Delay(step >= totalSteps - LauncherWheelPreviewSlots.Count ? 122 : 56);
        }

        foreach (var slot in LauncherWheelPreviewSlots)
        {
            slot.IsHighlighted = slot.Index == winningIndex;
            slot.IsWinning = slot.Index == winningIndex;
        }

        if (jackpot)
        {
            IsLauncherLottoShaking = true;
        }

        UiSoundService.Shared.PlayLotteryWin(jackpot);
        await Task.Delay(720);
    }

    /// <summary>
    /// Plays the chest animation, which has no moving preview items: an opening sound, a burst
    /// sized by the purchased quantity, and a few item sounds.
    /// </summary>
    private async Task RunTreasureChestPreviewAsync(LauncherLotteryReward winningReward, int requestedQuantity, bool jackpot)
    {
        UiSoundService.Shared.PlayChestOpen();
        await Task.Delay(420);

        // Quantity 10 gives 8 burst items on a jackpot and 5 otherwise; quantity 0 or less still
        // gives 1.
        var burstCount = Math.Clamp(requestedQuantity, 1, jackpot ? 8 : 5);
        AddLauncherLotteryBurst(winningReward, burstCount, radiusX: 118, radiusY: 78);

        // The item sound repeats at most six times even when the jackpot burst has seven or eight
        // items.
        for (var index = 0; index < Math.Min(burstCount, 6); index++)
        {
            UiSoundService.Shared.PlayItemWinChest();
            await Task.Delay(70);
        }

        if (jackpot)
        {
            UiSoundService.Shared.PlayLotteryWin(jackpot: true);
            IsLauncherLottoShaking = true;
        }
        else
        {
            UiSoundService.Shared.PlayLotteryWin(jackpot: false);
        }

        await Task.Delay(760);
    }

    /// <summary>
    /// Walks a highlight across the five crane cards for two laps plus the distance to the winning
    /// card, stopping on it like the wheel does.
    /// </summary>
    private async Task RunCranePreviewAsync(LauncherLotteryDefinition lottery, LauncherLotteryReward winningReward, bool jackpot)
    {
        PopulateCranePreview(lottery, winningReward);

        UiSoundService.Shared.PlayBird();
        // The winning card is the first one whose name matches, ignoring case; if none matches,
        // index 2, the middle card, is used.
        var winningIndex = LauncherLottoCraneCards
            .Select((card, index) => new { card, index })
            .FirstOrDefault(entry => string.Equals(entry.card.Name, winningReward.Name, StringComparison.OrdinalIgnoreCase))
            ?.index ?? 2;

        // For five cards and winningIndex 3, totalSteps is 13 and the last step gives 13 % 5 = 3;
        // steps 8 to 13 use the slower 120 ms delay.
        var totalSteps = (LauncherLottoCraneCards.Count * 2) + winningIndex;
        for (var step = 0; step <= totalSteps; step++)
        {
            var liveIndex = step % LauncherLottoCraneCards.Count;
            for (var index = 0; index < LauncherLottoCraneCards.Count; index++)
            {
                LauncherLottoCraneCards[index].IsHighlighted = index == liveIndex;
                LauncherLottoCraneCards[index].IsWinning = false;
            }

            await Task.Delay(step >= totalSteps - LauncherLottoCraneCards.Count ? 120 : 68);
        }

        for (var index = 0; index < LauncherLottoCraneCards.Count; index++)
        {
            LauncherLottoCraneCards[index].IsHighlighted = index == winningIndex;
            LauncherLottoCraneCards[index].IsWinning = index == winningIndex;
        }

        UiSoundService.Shared.PlayItemWinChest();
        if (jackpot)
        {
            UiSoundService.Shared.PlayLotteryWin(jackpot: true);
        }

        AddLauncherLotteryBurst(winningReward, burstCount: jackpot ? 4 : 2, radiusX: 144, radiusY: 96);
        await Task.Delay(720);
    }

    /// <summary>
    /// Plays three sword strikes 360 ms apart, then flashes lightning two times, or four on a
    /// jackpot, each flash lasting 200 ms with its gap.
    /// </summary>
    private async Task RunCultivatorPreviewAsync(LauncherLotteryReward winningReward, int requestedQuantity, bool jackpot)
    {
        for (var strike = 0; strike < 3; strike++)
        {
            UiSoundService.Shared.PlaySword();
            await Task.Delay(360);
        }

        var flashes = jackpot ? 4 : 2;
        for (var index = 0; index < flashes; index++)
        {
            IsLauncherLottoLightningVisible = true;
            UiSoundService.Shared.PlayLightning();
            await Task.Delay(90);
            IsLauncherLottoLightningVisible = false;
            await Task.Delay(110);
        }

        if (jackpot)
        {
            IsLauncherLottoShaking = true;
        }

        // The burst holds one more item than the quantity, between 2 and 4, or up to 7 on a
        // jackpot; quantity 1 gives 2 and quantity 10 gives 4 or 7.
        AddLauncherLotteryBurst(winningReward, Math.Clamp(requestedQuantity + 1, 2, jackpot ? 7 : 4), radiusX: 146, radiusY: 98);
        UiSoundService.Shared.PlayItemWinChest();
        UiSoundService.Shared.PlayLotteryWin(jackpot);
        await Task.Delay(760);
    }

    /// <summary>
    /// Fills the reels, wheel and crane cards before the purchase. The crane is built around a
    /// randomly picked reward, so its cards may not contain the real prize until
    /// RunCranePreviewAsync rebuilds them.
    /// </summary>
    private void InitializePreviewForLottery(LauncherLotteryDefinition lottery)
    {
        ReplaceCollection(LauncherLottoLeftReel, BuildReelItems(lottery, null));
        ReplaceCollection(LauncherLottoCenterReel, BuildReelItems(lottery, null));
        ReplaceCollection(LauncherLottoRightReel, BuildReelItems(lottery, null));
        PopulateWheelPreview(lottery);
        PopulateCranePreview(lottery, PickLauncherLotteryReward(lottery.Items));
    }

    /// <summary>
    /// Builds exactly twelve slots around a circle, assigning rewards from the least likely to the
    /// most likely and repeating the list when it has fewer than twelve entries.
    /// </summary>
    private void PopulateWheelPreview(LauncherLotteryDefinition lottery)
    {
        const double wheelSize = 196;

        var slots = new List<LauncherWheelPreviewSlot>(12);
        // The ascending Chance order puts the least likely reward in slot 0, which is flagged
        // IsTopPrize; with five rewards, slots 0 to 11 take rewards 0,1,2,3,4,0,1,2,3,4,0,1.
        var sortedRewards = lottery.Items.OrderBy(reward => reward.Chance).ToArray();
        for (var index = 0; index < 12; index++)
        {
            // The modulo needs at least one reward; MapClassicLotteryToLauncherLottery returns
            // null rather than a definition with no items.
            var reward = sortedRewards[index % sortedRewards.Length];
            // Slots are spaced 30 degrees apart starting at -90 degrees, which is the top of the
            // circle because canvas Y grows downward. Slot 0 sits at left 160, top 18; slot 3 is
            // at 0 degrees, giving left 302, top 160.
            var angle = (-90 + ((360d * index) / 12d)) * Math.PI / 180d;
            slots.Add(new LauncherWheelPreviewSlot
            {
                Index = index,
                CanvasLeft = wheelSize + (Math.Cos(angle) * 142) - 36,
                CanvasTop = wheelSize + (Math.Sin(angle) * 142) - 36,
                IsTopPrize = index == 0,
                Name = reward.Name,
                Amount = reward.Amount,
                IconSource = reward.IconSource,
                Rarity = reward.Rarity
            });
        }

        ReplaceCollection(LauncherWheelPreviewSlots, slots);
    }

    /// <summary>
    /// Always produces exactly five cards and guarantees that one of them carries the winning
    /// reward's name.
    /// </summary>
    private void PopulateCranePreview(LauncherLotteryDefinition lottery, LauncherLotteryReward winningReward)
    {
        // Jackpot-rarity rewards come first, then rewards in ascending Chance order, and only the
        // first five are kept.
        var cards = lottery.Items
            .OrderByDescending(reward => IsLauncherLotteryJackpot(reward.Rarity))
            .ThenBy(reward => reward.Chance)
            .Take(5)
            .Select(reward => new LauncherLotteryCardItem
            {
                Name = reward.Name,
                IconSource = reward.IconSource,
                Amount = reward.Amount,
                Rarity = reward.Rarity,
                IsWinning = string.Equals(reward.Name, winningReward.Name, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();

        // Lotteries with fewer than five rewards are padded with copies of the winning reward; the
        // copies are not marked winning.
        while (cards.Count < 5)
        {
            cards.Add(new LauncherLotteryCardItem
            {
                Name = winningReward.Name,
                IconSource = winningReward.IconSource,
                Amount = winningReward.Amount,
                Rarity = winningReward.Rarity
            });
        }

        // When the winner was cut by Take(5), it replaces the middle card and is marked winning,
        // which matches the index-2 fallback in RunCranePreviewAsync.
        if (!cards.Any(card => string.Equals(card.Name, winningReward.Name, StringComparison.OrdinalIgnoreCase)))
        {
            cards[2] = new LauncherLotteryCardItem
            {
                Name = winningReward.Name,
                IconSource = winningReward.IconSource,
                Amount = winningReward.Amount,
                Rarity = winningReward.Rarity,
                IsWinning = true
            };
        }

        ReplaceCollection(LauncherLottoCraneCards, cards);
    }

    /// <summary>
    /// Builds one three-row reel column where row 1 is the centre line; only that row can receive
    /// rowToWin, and the top and bottom rows are always random picks.
    /// </summary>
    private List<LauncherLotteryReelItem> BuildReelItems(LauncherLotteryDefinition lottery, LauncherLotteryReward? rowToWin)
    {
        var items = new List<LauncherLotteryReelItem>(3);
        for (var index = 0; index < 3; index++)
        {
            var reward = index == 1 && rowToWin != null
                ? rowToWin
                : PickLauncherLotteryReward(lottery.Items);
            items.Add(new LauncherLotteryReelItem
            {
                Name = reward.Name,
                IconSource = reward.IconSource,
                Amount = reward.Amount,
                Rarity = reward.Rarity,
                IsCenterRow = index == 1,
                IsWinning = index == 1 && rowToWin != null
            });
        }

        return items;
    }

    /// <summary>
    /// Builds the final frame of one reel; the top and bottom rows are random and only the centre
    /// row depends on the outcome.
    /// </summary>
    private List<LauncherLotteryReelItem> BuildSlotMachineRevealReel(LauncherLotteryDefinition lottery, LauncherLotteryReward winningReward, bool jackpot, bool isCenterReel)
    {
        var topReward = PickLauncherLotteryReward(lottery.Items);
        var bottomReward = PickLauncherLotteryReward(lottery.Items);
        // The centre reel always shows the winner. A side reel shows it only on a jackpot, lining
        // up three in a row; otherwise it shows a near miss, which is not marked winning.
        var centerReward = isCenterReel
            ? winningReward
            : jackpot
                ? winningReward
                : PickNearMissReward(lottery.Items, winningReward);

        return
        [
            new LauncherLotteryReelItem
            {
                Name = topReward.Name,
                IconSource = topReward.IconSource,
                Amount = topReward.Amount,
                Rarity = topReward.Rarity,
                IsCenterRow = false
            },
            new LauncherLotteryReelItem
            {
                Name = centerReward.Name,
                IconSource = centerReward.IconSource,
                Amount = centerReward.Amount,
                Rarity = centerReward.Rarity,
                IsCenterRow = true,
                IsWinning = isCenterReel || jackpot
            },
            new LauncherLotteryReelItem
            {
                Name = bottomReward.Name,
                IconSource = bottomReward.IconSource,
                Amount = bottomReward.Amount,
                Rarity = bottomReward.Rarity,
                IsCenterRow = false
            }
        ];
    }

    /// <summary>
    /// Chooses a different reward of similar or higher rarity so a lost line looks close. For an
    /// epic winner (rank 4), candidates are rewards of rank 3 or more; for a common winner (rank
    /// 1), uncommon or better.
    /// </summary>
    private static LauncherLotteryReward PickNearMissReward(IReadOnlyList<LauncherLotteryReward> rewards, LauncherLotteryReward winningReward)
    {
        var winningRank = GetLotteryRarityRank(winningReward.Rarity);
        var nearMissCandidates = rewards
            .Where(reward => reward.Id != winningReward.Id && GetLotteryRarityRank(reward.Rarity) >= Math.Max(2, winningRank - 1))
            .ToArray();

        // With no qualifying candidates, it falls back to any picked reward, which may be the
        // winner itself.
        return nearMissCandidates.Length > 0
            ? nearMissCandidates[Random.Shared.Next(nearMissCandidates.Length)]
            : PickLauncherLotteryReward(rewards);
    }

    /// <summary>
    /// Replaces the burst collection with burstCount copies of the reward spaced evenly on an
    /// ellipse around the point (130, 108), starting at the top. Four items land at (130, 108 -
    /// radiusY), (130 + radiusX, 108), (130, 108 + radiusY) and (130 - radiusX, 108).
    /// </summary>
    private void AddLauncherLotteryBurst(LauncherLotteryReward reward, int burstCount, double radiusX, double radiusY)
    {
        LauncherLottoBurstItems.Clear();
        for (var index = 0; index < burstCount; index++)
        {
            var angle = ((Math.PI * 2) * index / Math.Max(1, burstCount)) - (Math.PI / 2);
            LauncherLottoBurstItems.Add(new LauncherLottoBurstItem
            {
                IconSource = reward.IconSource,
                Name = reward.Name,
                AmountText = reward.AmountText,
                CanvasLeft = 130 + (Math.Cos(angle) * radiusX),
                CanvasTop = 108 + (Math.Sin(angle) * radiusY)
            });
        }
    }

    /// <summary>
    /// Clears highlight and winning flags on the existing items without rebuilding the collections,
    /// and removes bursts, lightning and shaking. The winning reward is cleared only on request.
    /// </summary>
    private void ClearLauncherLotteryTransientState(bool clearWinningReward)
    {
        LauncherLottoBurstItems.Clear();
        IsLauncherLottoLightningVisible = false;
        IsLauncherLottoShaking = false;
        if (clearWinningReward)
        {
            LauncherLottoWinningReward = null;
        }

        foreach (var slot in LauncherWheelPreviewSlots)
        {
            slot.IsHighlighted = false;
            slot.IsWinning = false;
        }

        foreach (var item in LauncherLottoLeftReel.Concat(LauncherLottoCenterReel).Concat(LauncherLottoRightReel))
        {
            item.IsWinning = false;
        }

        foreach (var card in LauncherLottoCraneCards)
        {
            card.IsHighlighted = false;
            card.IsWinning = false;
        }
    }

    /// <summary>
    /// Raises change notifications for the lottery properties listed here so WPF bindings re-read
    /// them; call it whenever the selected lottery or its result changes.
    /// </summary>
    private void RefreshLauncherLotteryComputedState()
    {
        OnPropertyChanged(nameof(LauncherLottoSpinButtonText));
        OnPropertyChanged(nameof(LauncherLottoAutoRollButtonText));
        OnPropertyChanged(nameof(LauncherLottoCoinIconSource));
        OnPropertyChanged(nameof(LauncherLottoHeroImageSource));
        OnPropertyChanged(nameof(LauncherLottoPreviewFrameSource));
        OnPropertyChanged(nameof(LauncherLottoDescriptionText));
        OnPropertyChanged(nameof(LauncherLottoRarityText));
        OnPropertyChanged(nameof(LauncherLottoPrice));
        OnPropertyChanged(nameof(IsLauncherSlotMachineStyle));
        OnPropertyChanged(nameof(IsLauncherWheelStyle));
        OnPropertyChanged(nameof(IsLauncherTreasureChestStyle));
        OnPropertyChanged(nameof(IsLauncherCraneStyle));
        OnPropertyChanged(nameof(IsLauncherCultivatorStyle));
        OnPropertyChanged(nameof(HasLauncherLotterySelection));
        OnPropertyChanged(nameof(HasLauncherLottoWinningReward));
    }

    /// <summary>
    /// Converts one catalog entry into a launcher definition, or null when the id is not positive
    /// or none of its rewards map, so callers can skip unusable entries.
    /// </summary>
    private static LauncherLotteryDefinition? MapClassicLotteryToLauncherLottery(ClassicLotterySummary lottery)
    {
        if (lottery.Id <= 0)
        {
            return null;
        }

        var normalizedName = NormalizeLotteryName(lottery.Name);
        var simpleName = SimplifyLotteryName(normalizedName);
        var visualStyle = GetLotteryVisualStyle(lottery, simpleName);
        // The same case-insensitive "wheel" test on Type decides the visual style first, so a
        // Wheel-group lottery always gets the Wheel style.
        var group = lottery.Type.Contains("wheel", StringComparison.OrdinalIgnoreCase)
            ? LauncherLotteryGroup.Wheel
            : LauncherLotteryGroup.Loot;
        // Rewards that map to null are dropped, which can leave the definition with fewer items
        // than the catalog lists.
        var rewards = lottery.Items.Select(ToLauncherLotteryReward).Where(item => item != null).Select(item => item!).ToList();
        if (rewards.Count == 0)
        {
            return null;
        }

        return new LauncherLotteryDefinition
        {
            Id = lottery.Id,
            Group = group,
            Name = lottery.Name,
            RarityLabel = string.IsNullOrWhiteSpace(lottery.Rarity) ? "Rare" : lottery.Rarity,
            Price = Math.Max(0, lottery.Price),
            CurrencyIconSource = GetLotteryCoinIconSource(lottery.Coin),
            HeroImageSource = GetLotteryHeroImageSource(group, simpleName),
            FrameImageSource = GetLotteryFrameSource(lottery, group, visualStyle, simpleName),
            VisualStyle = visualStyle,
            Description = string.IsNullOrWhiteSpace(lottery.Description)
                ? "This sacred lottery is synchronized from the live website catalog."
                : lottery.Description,
            Items = rewards
        };
    }

    /// <summary>
    /// Returns null for a missing reward or one without a positive id; otherwise it clamps values,
    /// so quantity 0 becomes amount 1, odds 0 become chance 0.01, and a blank rarity becomes
    /// "common".
    /// </summary>
    private static LauncherLotteryReward? ToLauncherLotteryReward(ClassicLotteryRewardSummary? reward)
    {
        if (reward == null || reward.Id <= 0)
        {
            return null;
        }

        return new LauncherLotteryReward
        {
            Id = reward.Id,
            Name = reward.Name,
            Amount = Math.Max(1, reward.Quantity),
            Chance = Math.Max(0.01, reward.Odds),
            Rarity = string.IsNullOrWhiteSpace(reward.Rarity) ? "common" : reward.Rarity,
            IconSource = reward.IconUrl
        };
    }

    /// <summary>
    /// The fallback rarity is used only for an empty list; otherwise the first item always replaces
    /// it because every rank exceeds -1. Ties keep the earlier item, so with rare, epic and epic
    /// the first epic's text is returned.
    /// </summary>
    private static string GetHighestLotteryRarity(IReadOnlyList<ClassicLotteryRewardSummary> rewards, string fallbackRarity)
    {
        if (rewards.Count == 0)
        {
            return fallbackRarity;
        }

        var bestRank = -1;
        var bestRarity = fallbackRarity;
        foreach (var reward in rewards)
        {
            var rank = GetLotteryRarityRank(reward.Rarity);
            if (rank <= bestRank)
            {
                continue;
            }

            bestRank = rank;
            bestRarity = reward.Rarity;
        }

        return bestRarity;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; null, blank or unknown rarities rank 1, the
    /// same as "common".
    /// </summary>
    private static int GetLotteryRarityRank(string? rarity)
    {
        return (rarity ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "legendary" => 5,
            "epic" => 4,
            "rare" => 3,
            "uncommon" => 2,
            _ => 1
        };
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so a name containing both "crane"
    /// and "chest" gets Crane. Anything unmatched becomes a slot machine. These name checks are
    /// case-sensitive, so they depend on the form SimplifyLotteryName produces.
    /// </summary>
    private static LauncherLotteryVisualStyle GetLotteryVisualStyle(ClassicLotterySummary lottery, string simpleName)
    {
        if (lottery.Type.Contains("wheel", StringComparison.OrdinalIgnoreCase))
        {
            return LauncherLotteryVisualStyle.Wheel;
        }

        if (simpleName.Contains("crane", StringComparison.Ordinal))
        {
            return LauncherLotteryVisualStyle.Crane;
        }

        if (simpleName.Contains("cultivator", StringComparison.Ordinal) || simpleName.Contains("breakthrough", StringComparison.Ordinal))
        {
            return LauncherLotteryVisualStyle.Cultivator;
        }

        if (simpleName.Contains("chest", StringComparison.Ordinal) || simpleName.Contains("treasure", StringComparison.Ordinal))
        {
            return LauncherLotteryVisualStyle.TreasureChest;
        }

        return LauncherLotteryVisualStyle.SlotMachine;
    }

    /// <summary>
    /// Coin keys match ignoring case and surrounding spaces; two keys share the blood-lumen icon,
    /// and null or unknown coins get the lumen icon.
    /// </summary>
    private static string GetLotteryCoinIconSource(string? coin)
    {
        return (coin ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "gold" => "Assets/Lottery/gold.png",
            "blood_lumen" or "egyptian_relic" => "Assets/Lottery/blood-lumen.png",
            "pvp_event_token" => "Assets/Lottery/pvp.png",
            _ => "Assets/Lottery/lumen.png"
        };
    }

    /// <summary>
    /// Each test needs two keywords in the simplified name and the first match wins; without a
    /// match, the image depends only on the group.
    /// </summary>
    private static string GetLotteryHeroImageSource(LauncherLotteryGroup group, string simpleName)
    {
        if (simpleName.Contains("maw", StringComparison.Ordinal) && simpleName.Contains("fortune", StringComparison.Ordinal))
            return "Assets/Lottery/maw-lotto.png";
        if (simpleName.Contains("gold", StringComparison.Ordinal) && simpleName.Contains("scav", StringComparison.Ordinal))
            return "Assets/Lottery/gold-scavanger.png";
        if (simpleName.Contains("bloodsmelt", StringComparison.Ordinal) && simpleName.Contains("starter", StringComparison.Ordinal))
            return "Assets/Lottery/bloodsmelt-starter-kit.png";
        if (simpleName.Contains("tamer", StringComparison.Ordinal) && (simpleName.Contains("treasure", StringComparison.Ordinal) || simpleName.Contains("riches", StringComparison.Ordinal)))
            return "Assets/Lottery/tamers-lotto.png";
        // && binds tighter than ||, so either keyword pair, "definitely" with "buy" or "trust"
        // with "luck", selects this image.
        if (simpleName.Contains("definitely", StringComparison.Ordinal) && simpleName.Contains("buy", StringComparison.Ordinal) ||
            simpleName.Contains("trust", StringComparison.Ordinal) && simpleName.Contains("luck", StringComparison.Ordinal))
            return "Assets/Lottery/trust-luck.png";
        if (simpleName.Contains("level", StringComparison.Ordinal) && simpleName.Contains("dummi", StringComparison.Ordinal))
            return "Assets/Lottery/leveling-lotto.png";
        if (simpleName.Contains("bit", StringComparison.Ordinal) && simpleName.Contains("all", StringComparison.Ordinal))
            return "Assets/Lottery/bit-of-all.png";

        return group == LauncherLotteryGroup.Wheel
            ? "Assets/Lottery/green_lotto.jpg"
            : "Assets/Lottery/blue_lotto.png";
    }
}
