/*
 * Refreshes the realm online counts and the module deck news. When account modules are shown and a
 * classic access token exists, it also reloads every account-bound launcher module from the
 * classic API; otherwise it clears them to a signed-out state. All account requests start together
 * and are awaited in stages. Account, shop and orders are awaited first as a gate, and each later
 * module then has its own try/catch, so one failure is logged and the other modules still update.
 * A finally block waits for every started task and stamps _lastNativeModuleRefreshUtc.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.Core;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace QuaviRia.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates an async RefreshRealmStatusCommand from this method, and the command
    /// supplies the cancellation token.
    /// </summary>
    [RelayCommand]
    private async Task RefreshRealmStatusAsync(CancellationToken cancellationToken = default)
    {
        // Starts empty so the finally block has something to await on the signed-out path or after
        // an early failure; WhenAll on an empty array completes at once.
        Task[] moduleRefreshTasks = Array.Empty<Task>();
        try
        {
            // This inner try isolates realm count failures, so news and account modules still
            // refresh afterwards.
            try
            {
                StatusHeadline = "Refreshing realm status...";

                var classicTask = GetOnlineCountOrZeroAsync("classic", cancellationToken);
                var mainTask = GetOnlineCountOrZeroAsync("main", cancellationToken);
                var rushTask = GetOnlineCountOrZeroAsync("rush", cancellationToken);
                // If any of the three fails, WhenAll throws before any assignment, so all three
                // counts keep their previous values; after it succeeds, the awaits below only read
                // finished results.
                await Task.WhenAll(classicTask, mainTask, rushTask);

                RealmOnlineUsers = await classicTask;
                MainServerOnlineUsers = await mainTask;
                RushServerOnlineUsers = await rushTask;
            }
            catch (Exception ex)
            {
                AddLog($"Realm status refresh failed: {ex.Message}");
            }

            // Failures here are outside the inner try, so they reach the outer catch and skip
            // every module below.
            await RefreshModuleDeckNewsAsync(cancellationToken);
            // A cancellation raised here is caught and logged by the outer catch.
            cancellationToken.ThrowIfCancellationRequested();

            // PvP and PvE lists are cleared on both paths; only PvpEvents is refilled later in
            // this method.
            PvpEvents.Clear();
            VisiblePvpEvents.Clear();
            PveEvents.Clear();
            OnPropertyChanged(nameof(PvpOverviewText));
            OnPropertyChanged(nameof(PveOverviewText));
            NotifyPvpPropertiesChanged();

            // Treated as signed out when the account modules are hidden or no usable classic token
            // is held.
            if (!ShowLumenAccountModules || string.IsNullOrWhiteSpace(_classicAccessToken))
            {
                ResetLauncherLotteriesForSignedOutState();
                BattlePassSummary = null;
                BattlePassRewards.Clear();
                DailyQuests.Clear();
                DailyRewardsSummary = null;
                DailyRewardDays.Clear();
                WheelSummary = null;
                WheelSegments.Clear();
                WheelResultText = string.Empty;
                AccountRewards.Clear();
                VisibleAccountRewards.Clear();
                PromoRedemptionRewards.Clear();
                PromoRedemptionStatusText = string.Empty;
                StashItems.Clear();
                VisibleStashItems.Clear();
                NotifyStashPropertiesChanged();
                MarketOrders.Clear();
                SellMarketOrders.Clear();
                BuyMarketOrders.Clear();
                PvpEventsStatusText = "Login to sync PvP events.";
                OnPropertyChanged(nameof(MarketOverviewText));
                OnPropertyChanged(nameof(LowestMarketPriceText));
                NotifyPvpPropertiesChanged();
                StatusHeadline = "Core launcher modules ready.";
            }
            else
            {
                StatusHeadline = "Refreshing core account modules...";
                // All thirteen requests start before any await so they run concurrently; the wheel
                // items and PvP events calls take no access token.
                var accountTask = _classicApiService.GetAccountSummaryAsync(_settings, _classicAccessToken, cancellationToken);
                var shopTask = _classicApiService.GetShopItemsAsync(_settings, _classicAccessToken, 0, cancellationToken);
                var ordersTask = _classicApiService.GetMarketOrdersAsync(_settings, _classicAccessToken, cancellationToken);
                var battlePassSummaryTask = _classicApiService.GetBattlePassSummaryAsync(_settings, _classicAccessToken, cancellationToken);
                var battlePassRewardsTask = _classicApiService.GetBattlePassRewardsAsync(_settings, _classicAccessToken, cancellationToken);
                var dailyQuestsTask = _classicApiService.GetDailyQuestsAsync(_settings, _classicAccessToken, cancellationToken);
                var dailyRewardsTask = _classicApiService.GetDailyRewardsSummaryAsync(_settings, _classicAccessToken, cancellationToken);
                var wheelSummaryTask = _classicApiService.GetWheelSummaryAsync(_settings, _classicAccessToken, cancellationToken);
                var wheelItemsTask = _classicApiService.GetWheelItemsAsync(_settings, cancellationToken);
                var accountRewardsTask = _classicApiService.GetAccountRewardsAsync(_settings, _classicAccessToken, cancellationToken);
                var stashItemsTask = _classicApiService.GetStashItemsAsync(_settings, _classicAccessToken, cancellationToken);
                var lotteriesTask = _classicApiService.GetLotteriesAsync(_settings, _classicAccessToken, cancellationToken);
                var pvpEventsTask = _classicApiService.GetPvpEventsAsync(_settings, cancellationToken);
                // Kept so the finally block can wait on requests left running when an await below
                // throws.
                moduleRefreshTasks = new Task[]
                {
                    accountTask,
                    shopTask,
                    ordersTask,
                    battlePassSummaryTask,
                    battlePassRewardsTask,
                    dailyQuestsTask,
                    dailyRewardsTask,
                    wheelSummaryTask,
                    wheelItemsTask,
                    accountRewardsTask,
                    stashItemsTask,
                    lotteriesTask,
                    pvpEventsTask
                };
                // This is the gate: a failure in account, shop or orders goes to the outer catch
                // and skips every later module.
                await Task.WhenAll(accountTask, shopTask, ordersTask);
                var account = await accountTask;
                // The network lookup is skipped only when the setting is explicitly true. Null
                // counts as enabled.
                var accountIdentity = await LoginIdentityEnrichment.TryAsync(
                    _ => _settings.DisableLoginNameEnrichmentNetwork == true
                        ? Task.FromResult<ClassicProfileIdentitySummary?>(null)
                        : _classicApiService.GetProfileIdentityAsync(_settings, account.Username, cancellationToken),
                    cancellationToken);
                // Merges the looked-up identity into the account before it is published and
                // logged.
                ClassicApiService.ApplyProfileIdentity(account, accountIdentity);
                LogAccountIdentityState("refresh", account, accountIdentity);
                AccountSummary = account;
                await SyncPresenceSessionAsync(account.Username, false);
                // Keeps the quantities the user already entered, keyed by item id, with the first
                // entry winning for duplicate ids. For example, if item 7 had quantity 3, the
                // fetched item 7 gets 3, while items not seen before keep the API's value.
                var currentQuantities = FeaturedShopItems
                    .GroupBy(item => item.Id)
                    .ToDictionary(group => group.Key, group => group.First().RequestedQuantity);
                var shopItems = await shopTask;
                foreach (var item in shopItems)
                {
                    if (currentQuantities.TryGetValue(item.Id, out var quantity))
                    {
                        item.RequestedQuantity = quantity;
                    }
                }

                ReplaceCollection(FeaturedShopItems, shopItems);
                RebuildShopSubcategories();
                RefreshVisibleShopItems();
                NotifyShopPropertiesChanged();

                // If either battle pass call fails, the current values are reused, so the display
                // keeps its previous state.
                ClassicBattlePassSummary? battlePassSummary = null;
                IReadOnlyList<ClassicBattlePassRewardSummary> battlePassRewards = Array.Empty<ClassicBattlePassRewardSummary>();
                try
                {
                    await Task.WhenAll(battlePassSummaryTask, battlePassRewardsTask);
                    battlePassSummary = await battlePassSummaryTask;
                    battlePassRewards = await battlePassRewardsTask;
                }
                catch (Exception ex)
                {
                    AddLog($"Battle Pass refresh failed: {ex.Message}");
                    battlePassSummary = BattlePassSummary;
                    // ToList takes a snapshot, so ReplaceCollection gets a list distinct from
                    // BattlePassRewards itself.
                    battlePassRewards = BattlePassRewards.ToList();
                }

                BattlePassSummary = battlePassSummary;
                ReplaceCollection(BattlePassRewards, battlePassRewards);
                RefreshBattlePassRewardStates();
                try
                {
                    // On failure the existing daily quests stay in place and only change
                    // notifications are raised.
                    ReplaceCollection(DailyQuests, await dailyQuestsTask);
                }
                catch (Exception ex)
                {
                    AddLog($"Daily quests refresh failed: {ex.Message}");
                    NotifyDailyQuestPropertiesChanged();
                }

                try
                {
                    DailyRewardsSummary = await dailyRewardsTask;
                    // A null summary or null Rewards gives an empty list; affordability state is
                    // applied before the collection is filled.
                    var dailyDays = DailyRewardsSummary?.Rewards?.ToList() ?? new List<ClassicDailyRewardDaySummary>();
                    ApplyDailyRewardAffordabilityState(dailyDays);
                    ReplaceCollection(DailyRewardDays, dailyDays);
                }
                catch (Exception ex)
                {
                    AddLog($"Daily rewards refresh failed: {ex.Message}");
                }

                try
                {
                    // On failure WheelSummary keeps its previous value.
                    WheelSummary = await wheelSummaryTask;
                }
                catch (Exception ex)
                {
                    AddLog($"Wheel status refresh failed: {ex.Message}");
                }

                try
                {
                    // Segment layout is applied only after the new segments are in place.
                    ReplaceCollection(WheelSegments, await wheelItemsTask);
                    ApplyWheelSegmentLayout();
                }
                catch (Exception ex)
                {
                    AddLog($"Wheel items refresh failed: {ex.Message}");
                }

                try
                {
                    ReplaceCollection(AccountRewards, await accountRewardsTask);
                    RefreshAccountRewardStates();
                }
                catch (Exception ex)
                {
                    AddLog($"Account rewards refresh failed: {ex.Message}");
                }

                try
                {
                    ApplyBackendLauncherLotteries(await lotteriesTask);
                }
                catch (Exception ex)
                {
                    AddLog($"Lottery refresh failed: {ex.Message}");
                }

                try
                {
                    ReplaceCollection(PvpEvents, await pvpEventsTask);
                    // When nothing is upcoming but past events exist, the view moves from the Soon
                    // tab to the past tab. This happens before the visible list is rebuilt, so the
                    // rebuild uses the new tab.
                    if (PvpUpcomingCount == 0 && PvpPastCount > 0 && IsPvpSoonTabSelected)
                    {
                        SelectedPvpEventsTab = "past";
                    }
                    RefreshVisiblePvpEvents();
                    // For example, 2 upcoming and 5 past events give "PvP schedule synced: 2 soon,
                    // 5 recent."; N0 adds group separators to larger counts.
                    PvpEventsStatusText = PvpEvents.Count == 0
                        ? "No PvP events returned from the backend."
                        : $"PvP schedule synced: {PvpUpcomingCount:N0} soon, {PvpPastCount:N0} recent.";
                    // The timestamp is only updated after a successful sync.
                    _lastPvpEventsRefreshUtc = DateTimeOffset.UtcNow;
                }
                catch (Exception ex)
                {
                    PvpEventsStatusText = $"PvP event sync failed: {ex.Message}";
                    AddLog(PvpEventsStatusText);
                    NotifyPvpPropertiesChanged();
                }

                try
                {
                    // The selection is carried over by id. Returned items that were selected stay
                    // selected, and items not selected before are unselected.
                    var selectedStashItemIds = StashItems
                        .Where(item => item.IsSelected)
                        .Select(item => item.Id)
                        .ToHashSet();
                    var stashItems = await stashItemsTask;
                    foreach (var item in stashItems)
                    {
                        item.IsSelected = selectedStashItemIds.Contains(item.Id);
                    }
                    ReplaceCollection(StashItems, stashItems);
                    RefreshVisibleStashItems();
                }
                catch (Exception ex)
                {
                    AddLog($"Stash refresh failed: {ex.Message}");
                    NotifyStashPropertiesChanged();
                }

                // ordersTask already finished at the gate, so this await only reads its result.
                ReplaceCollection(MarketOrders, await ordersTask);
                RebuildMarketCollections();
                OnPropertyChanged(nameof(MarketOverviewText));
                OnPropertyChanged(nameof(LowestMarketPriceText));
                OnPropertyChanged(nameof(PvpOverviewText));
                OnPropertyChanged(nameof(PveOverviewText));
                StatusHeadline = "Launcher deck synchronized.";
            }
        }
        catch (Exception ex)
        {
            // Covers failures in news, cancellation, the gate, presence sync and the shop update;
            // StatusHeadline is left at the last value set.
            AddLog($"Launcher data refresh failed: {ex.Message}");
        }
        finally
        {
            try
            {
                // Waits for any requests still running so none outlive the method; their errors
                // are swallowed because module failures were already logged above.
                await Task.WhenAll(moduleRefreshTasks);
            }
            catch
            {
            }

            // Stamped after every run, whether it succeeded, failed or took the signed-out path.
            _lastNativeModuleRefreshUtc = DateTimeOffset.UtcNow;
        }
    }
}
