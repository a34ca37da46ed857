/*
 * Reads the mod's settings at startup and wires each one to a live watcher, so changing a setting
 * re-applies it without a restart. Load builds the interest cap and rate keepers, the screen
 * settings, the reward tables from the user file and the reward count and refresh cost. It then
 * turns the mod on or off through WatchEnabled. Per-frame work is added to RewardsTicker.Checks,
 * and perk changes reach the cap and cost through LiveScreen.PerksChanged. The rewards-screen
 * patches are installed only the first time the mod is on, while the companion and last-day
 * patches are always installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System.Text.Json;
using ExiledToolkit;
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using MoreRewards.Adapters;
using MoreRewards.Core;

namespace MoreRewards;

/// <summary>
/// The toolkit is a hard dependency with a minimum version. Wind Power is soft, so the plugin loads
/// without it and LinkWind checks at run time whether it is present.
/// </summary>
[BepInPlugin(Guid, "More Rewards", Version)]
[BepInDependency("com.dev.survivallog.exiledtoolkit", ">=0.30.1")]
[BepInDependency(WindLink.Guid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Also names both Harmony instances created in WatchRewardsFile and WatchScreen.
    /// </summary>
    internal const string Guid = "com.dev.survivallog.morerewards";
    private const string Version = "0.12.2";
    /// <summary>
    /// Size limit for more-rewards.log, set through ModLog.MaxFileBytes.
    /// </summary>
    private const long MaxLogBytes = 1048576L;
    /// <summary>
    /// Combined with the BepInEx config folder to give the path that the rewards tab and
    /// ReadApplies both use.
    /// </summary>
    private const string RewardsFileName = "MoreRewards.Rewards.json";

    /// <summary>
    /// The order matters: the tables and keepers must exist before WatchEnabled, because turning on
    /// can call WatchScreen straight away with the interest, board, edit-count and grant delegates.
    /// </summary>
    public override void Load()
    {
        ModUiSize.Bind(Config, "MoreRewards", (string)null, (string)null);

        ConfigEntry<bool> enabled = Config.Bind("General", "Enabled", true,
            new ConfigDescription("Turn the mod on or off. false leaves the end-of-day rewards, the refresh cost and the interest on survival points as the game has them, and takes the mod's buttons off the rewards screen. Applies at once.\n开启或关闭本模组。设为 false 时，每天结束时的生存规划、刷新花费和生存点回息都保持游戏原样，生存规划界面上也不再显示本模组的按钮。立即生效。"));
        ConfigEntry<int> optionCount = Config.Bind("Rewards", "OptionCount", RewardSettings.GameOptionCount,
            new ConfigDescription("How many rewards you can choose from at the end of a day and after each refresh. 3 is the game's number, and you can set any number from 3 to 20.\n每天结束时和每次刷新后可供选择的生存规划数量。3 是游戏原本的数量，可设为 3 到 20 之间的任意数。",
                new AcceptableValueRange<int>(RewardSettings.GameOptionCount, RewardSettings.MostOptions), ScreenConfig.Shown, WorldRule.Tag));
        // -1 is the sentinel for automatic. It reaches RefreshCostText as a FixedRefreshCost with
        // no value.
        ConfigEntry<int> refreshCost = Config.Bind("Rewards", "RefreshCost", RewardSettings.AutomaticRefreshCost,
            new ConfigDescription("How many survival points a refresh costs. -1 is automatic: with 3 rewards a refresh costs what the game charges, and it costs 1 more at 4, 6, 8 rewards and so on (4 or 5 rewards cost 3, 6 or 7 cost 4, 10 cost 6). 0 makes every refresh free, and any number from 1 to 99 is the cost of every refresh.\n每次刷新花费的生存点。-1 为自动：3 个生存规划时与游戏原价相同，数量到 4、6、8 个等时各加 1 点（4 或 5 个花 3 点，6 或 7 个花 4 点，10 个花 6 点）。0 表示刷新免费，1 到 99 则是每次刷新的固定花费。",
                new AcceptableValueRange<int>(RewardSettings.AutomaticRefreshCost, RewardSettings.MostRefreshCost), ScreenConfig.Shown, WorldRule.Tag));
        ConfigEntry<int> interestRate = Config.Bind("Interest", "InterestRate", InterestRate.DefaultRate,
            new ConfigDescription("The interest rate, in percent, on the survival points you hold when a day ends. 0 keeps the game's rate of 5%, and any number from 1 to 100 sets a new rate. The interest still stops at MaxInterest.\n每天结算时持有生存点的回息比例（百分比）。设为 0 保持游戏原本的 5%，设为 1 到 100 则以该数作为新的比例。回息仍受 MaxInterest 上限限制。",
                new AcceptableValueRange<int>(0, InterestRate.MostRate), ScreenConfig.Shown, WorldRule.Tag));
        ConfigEntry<int> maxInterest = Config.Bind("Interest", "MaxInterest", InterestCap.DefaultCap,
            new ConfigDescription("The most interest your survival points can earn when a day ends. 0 keeps the game's limit of 10, and any number from 1 to 100 sets a new limit. The interest is the points you hold times InterestRate, rounded down, and at least 1 while you hold any points.\n每天结算时生存点回息的上限。设为 0 保持游戏原本的上限 10，设为 1 到 100 则以该数作为新的上限。回息为持有生存点乘以 InterestRate 的比例，向下取整，只要持有生存点就至少 1 点。",
                new AcceptableValueRange<int>(0, InterestCap.MostCap), ScreenConfig.Shown, WorldRule.Tag));
        ConfigEntry<bool> extraRewards = Config.Bind("Rewards", "ExtraRewards", false,
            new ConfigDescription("Adds 39 new rewards to the end-of-day cards: higher levels of the game's rewards, airdrops, more cards, more locks, free refreshes, free bans, more interest, supply crates with glass in them and lottery tickets. It also lets 11 rewards the game never offers show up on the cards: Scavenger Drone and the drone part blueprints. You can change or turn off each one in the Rewards tab. Applies at once.\n在每天结束时的生存规划中加入 39 个新奖励：游戏奖励的更高等级、物资空投、更多卡片、更多锁定、免费刷新、免费禁用、更高回息、含玻璃的补给箱和彩票。另外让游戏从不提供的 11 个奖励也能出现：拾荒无人机和无人机零件图纸。可以在奖励页逐个修改或关闭。立即生效。",
                null, ScreenConfig.Shown, WorldRule.Tag));

        ModLog log = new ModLog(Log, "more-rewards.log") { MaxFileBytes = MaxLogBytes };
        // Null while the mod is off, so the start line reports the game's cap. It is used only for
        // this log line.
        int? startCap = enabled.Value ? InterestCap.From(maxInterest.Value) : null;
        log.Write($"===== More Rewards {Version} started: {(enabled.Value ? "on" : "off")}, interest {InterestText(startCap)}");

        // The delegate returns the cap last written into the game, not the configured value.
        Func<int> capKeeper = WatchCap(enabled, maxInterest, log, log.WriteError);
        RateKeeper rateKeeper = WatchRate(enabled, interestRate, log);
        ScreenConfig screen = new ScreenConfig(Config, optionCount);
        // Distinct drops any entry that also appears in screen.Entries, so each setting is listed
        // once.
        SettingsBoard board = new SettingsBoard(
            new ConfigEntryBase[] { enabled, optionCount, refreshCost, interestRate, maxInterest, extraRewards }
                .Concat<ConfigEntryBase>(screen.Entries)
                .Distinct()
                .ToList());

        RewardTables tables = WatchRewardsFile(enabled, extraRewards, log);
        // The lambda reads tables on each call, so it always sees the current grant list.
        PerkWatch.Grants = () => tables.Grants;
        RewardsTicker.Checks.Add(PerkWatch.Tick);
        WatchRewards(enabled, optionCount, refreshCost, screen, log);
        RewardsTicker.Log = log.Write;
        AddComponent<RewardsTicker>();

        WatchEnabled(enabled,
            () => new InterestTerms((rateKeeper.Rate.GetValueOrDefault(InterestRate.GameRate) + rateKeeper.Bonus) / 100f, capKeeper()),
            board,
            () => tables.Edits,
            () => tables.Grants,
            log);
    }

    /// <summary>
    /// Builds the reward tables and keeps them in step with the user file, the ExtraRewards toggle
    /// and Enabled, then returns them for the perk and grant delegates in Load.
    /// </summary>
    private static RewardTables WatchRewardsFile(ConfigEntry<bool> enabled, ConfigEntry<bool> extraRewards, ModLog log)
    {
        // Declared before LinkWind so its grant delegate can capture it. Until the tables are
        // built at the assignment below, the delegate yields an empty list.
        RewardTables tables = null;
        bool hasWindPower = LinkWind(() => tables?.Grants ?? Array.Empty<MrGrant>(), log);
        string path = System.IO.Path.Combine(Paths.ConfigPath, RewardsFileName);
        // Wind rewards are loaded only when the link to Wind Power succeeded; otherwise this layer
        // is empty.
        RewardFile wind = hasWindPower ? RewardFileStore.Wind(log.Write) : RewardFile.Empty;
        RewardFile extra = RewardFileStore.Extra(log.Write);
        RewardFile extraUnoffered = extra.Unoffered();

        // Rebuilds the whole set on each call from the user file, the extra layer and the wind
        // layer. With ExtraRewards off, only extra.Unoffered() is layered in, not the full extra
        // set.
        RewardFile ReadApplies()
        {
            RewardFile file = RewardFileStore.Load(path, log.Write)
                .Over(extraRewards.Value ? extra : extraUnoffered)
                .Over(wind);
            // Without Wind Power, anything using the wind effect is removed, even if the user file
            // names it.
            if (!hasWindPower)
            {
                return file.Without(RewardPlan.MrPrefix + RewardPlan.WindPower);
            }
            return file;
        }

        // Read once here. It is reassigned by the tab's reload callback and the ExtraRewards
        // watcher, and the tables delegate reads whatever is current.
        RewardFile applies = ReadApplies();

        // These two patches are applied regardless of Enabled, unlike the screen patches in
        // WatchScreen.
        PatchKit patches = new PatchKit(new Harmony(Guid), log.Write, 1);
        CompanionBuffs.Apply(patches);
        LastDayPatch.Apply(patches);

        // While Enabled is false the tables see RewardFile.Empty, so no file rewards apply.
        tables = new RewardTables(() => enabled.Value ? applies : RewardFile.Empty, log.Write);
        RewardsTicker.Checks.Add(tables.Tick);
        LiveSettings.Watch(() => tables.Changed(), new ConfigEntryBase[] { enabled });

        // windText stays null without Wind Power, and extraText is passed to the tab only while
        // ExtraRewards is on.
        string windText = hasWindPower ? RewardFileStore.WindText() : null;
        string extraText = RewardFileStore.ExtraText();
        RewardsTab tab = new RewardsTab(path, tables,
            () => new BuiltInRewards(windText, extraRewards.Value ? extraText : null),
            () =>
            {
                applies = ReadApplies();
                tables.Changed();
            },
            log.Write);
        RewardsTicker.Checks.Add(tab.Tick);
        // An ExtraRewards change rereads the layers, tells the tables and refreshes the tab's
        // built-in list, in that order.
        LiveSettings.Watch(() =>
        {
            applies = ReadApplies();
            tables.Changed();
            tab.BuiltInChanged();
            log.Write(extraRewards.Value ? "extra rewards on" : "extra rewards off");
        }, new ConfigEntryBase[] { extraRewards });
        return tables;
    }

    /// <summary>
    /// Returns true only when Wind Power is loaded and WindLink.Add accepts the link. A false from
    /// Add is logged as an old version, and any exception is logged and treated as no link.
    /// </summary>
    private static bool LinkWind(Func<IReadOnlyList<MrGrant>> grants, ModLog log)
    {
        if (!IL2CPPChainloader.Instance.Plugins.ContainsKey(WindLink.Guid))
        {
            return false;
        }
        try
        {
            if (WindLink.Add(AppDomain.CurrentDomain.GetAssemblies(), "More Rewards",
                    () => WindLink.Multiplier(WindLink.Share(grants(), IsOwned))))
            {
                return true;
            }
            log.Write("Wind Power is older than 0.9.3, so the wind rewards are left out");
        }
        catch (Exception ex)
        {
            log.Write("could not hand the wind rewards to Wind Power, so they are left out: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Counts as not owned whenever RunGame.Planning() returns null.
    /// </summary>
    private static bool IsOwned(int rewardId)
    {
        return RunGame.Planning()?.HasActivated(rewardId) ?? false;
    }

    /// <summary>
    /// The page is created the first time the mod turns on and is kept afterwards. Turning off
    /// calls page.Off instead of discarding it.
    /// </summary>
    private static void WatchEnabled(ConfigEntry<bool> enabled, Func<InterestTerms> interest, SettingsBoard board, Func<int> edits, Func<IReadOnlyList<MrGrant>> grants, ModLog log)
    {
        RewardPage page = null;
        // isLoading is true only while Watch itself runs, so a call made during Watch is not
        // logged as a toggle.
        bool isLoading = true;
        LiveSettings.Watch(enabled, on =>
        {
            // Nothing happens if LiveScreen already holds this state, so a repeated notice does
            // not redo the work.
            if (on == LiveScreen.IsOn)
            {
                return;
            }
            LiveScreen.IsOn = on;
            LiveScreen.Changed();
            PerkWatch.Refresh();
            if (on && page == null)
            {
                page = WatchScreen(interest, board, edits, grants, log);
                WarmUpOnWorker(log);
            }
            if (!on)
            {
                page?.Off();
            }
            if (!isLoading)
            {
                log.Write(on ? "turned on" : "turned off: the game's rewards, refresh cost and interest, and none of the mod's buttons");
            }
        });
        isLoading = false;
    }

    /// <summary>
    /// Runs on the thread pool. Any exception is written only to the log file, and the mod keeps
    /// working without the warm-up.
    /// </summary>
    private static void WarmUpOnWorker(ModLog log)
    {
        Task.Run(() =>
        {
            try
            {
                WarmUp.Run();
            }
            catch (Exception ex)
            {
                log.WriteFileOnly("warm-up failed (harmless): " + ex.Message);
            }
        });
    }

    /// <summary>
    /// While the mod is off, RewardSettings.Game is used for both the reward count and the refresh
    /// cost.
    /// </summary>
    private static void WatchRewards(ConfigEntry<bool> enabled, ConfigEntry<int> optionCount, ConfigEntry<int> refreshCost, ScreenConfig screen, ModLog log)
    {
        RewardSettings ReadSettings()
        {
            if (!enabled.Value)
            {
                return RewardSettings.Game;
            }
            return RewardSettings.From(optionCount.Value, refreshCost.Value);
        }

        // Seeded with the current settings. The watcher below swaps in new ones through Use.
        CostKeeper costKeeper = new CostKeeper(ReadSettings());
        CostField costField = new CostField(costKeeper, log.Write);
        RewardsTicker.Checks.Add(costField.Tick);
        // Perk changes re-check the cost field, as well as the per-frame Tick.
        LiveScreen.PerksChanged += costField.Check;

        LiveSettings.Watch(() =>
        {
            RewardSettings settings = ReadSettings();
            costKeeper.Use(settings);
            log.Write($"{settings.OptionCount} rewards, refresh cost {RefreshCostText(settings)}");
        }, new ConfigEntryBase[] { enabled, optionCount, refreshCost });

        // The screen settings are watched with Enabled added, so turning off restores
        // ScreenSettings.Game.
        LiveSettings.Watch(() =>
        {
            LiveScreen.UseConfig(enabled.Value ? screen.Read() : ScreenSettings.Game);
            log.Write("rewards screen: " + LiveScreen.Settings);
        }, screen.Entries.Append<ConfigEntryBase>(enabled).ToArray());
    }

    private static RewardPage WatchScreen(Func<InterestTerms> interest, SettingsBoard board, Func<int> edits, Func<IReadOnlyList<MrGrant>> grants, ModLog log)
    {
        PatchKit patches = new PatchKit(new Harmony(Guid), log.Write, 1);
        RewardActions actions = null;
        // actions is still null here. The lambda reads it when it runs, after the assignment
        // below.
        RewardPage page = new RewardPage(log.Write, () => actions?.AskSetup());
        FrameBudget budget = new FrameBudget();
        RewardCatalog catalog = new RewardCatalog(budget, edits);
        actions = new RewardActions(page, catalog, interest, board, budget, log.Write);
        OfferPatch.Apply(patches, log.Write);
        ListPatch.Apply(patches, log.Write);
        BuyPatch.Apply(patches, grants, actions.Tell, log.Write);
        RewardsTicker.Checks.Add(page.Tick);
        RewardsTicker.Checks.Add(actions.Tick);
        RewardsTicker.Checks.Add(catalog.Tick);
        return page;
    }

    /// <summary>
    /// The rate is null while the mod is off. The interest delegate in Load then uses 5.
    /// </summary>
    private static RateKeeper WatchRate(ConfigEntry<bool> enabled, ConfigEntry<int> interestRate, ModLog log)
    {
        int? ReadRate()
        {
            if (!enabled.Value)
            {
                return null;
            }
            return InterestRate.From(interestRate.Value);
        }

        RateKeeper rateKeeper = new RateKeeper(ReadRate());
        RewardsTicker.Checks.Add(new RateField(rateKeeper, log.Write).Tick);
        LiveSettings.Watch(() =>
        {
            int? rate = ReadRate();
            rateKeeper.Use(rate);
            // Notifies the screen after each rate change so the shown interest follows.
            LiveScreen.Changed();
            log.Write("interest rate " + RateText(rate));
        }, new ConfigEntryBase[] { enabled, interestRate });
        return rateKeeper;
    }

    private static Func<int> WatchCap(ConfigEntry<bool> enabled, ConfigEntry<int> maxInterest, ModLog log, Action<string> logError)
    {
        // Starts at 10, the game's cap per the setting text, so a computed cap of 10 is never
        // written.
        int written = InterestCap.GameCap;

        void ApplyCap()
        {
            int? chosen = enabled.Value ? InterestCap.From(maxInterest.Value) : null;
            // The perk bonus is added to the chosen cap, or to 10, and the sum is held at 100. For
            // example, a chosen 95 plus a CapAdd of 10 gives 100.
            int cap = Math.Min(chosen.GetValueOrDefault(InterestCap.GameCap) + LiveScreen.Perks.CapAdd, InterestCap.MostCap);
            if (cap == written)
            {
                return;
            }
            // If the write fails, written keeps its old value, so the next trigger tries again.
            if (!InterestCode.Apply(cap, log.Write, logError))
            {
                return;
            }
            written = cap;
            LiveScreen.Changed();
        }

        LiveSettings.Watch(ApplyCap, new ConfigEntryBase[] { enabled, maxInterest });
        LiveScreen.PerksChanged += ApplyCap;
        return () => written;
    }

    /// <summary>
    /// No fixed cost prints "automatic", 0 prints "free", and any other value prints its number.
    /// </summary>
    private static string RefreshCostText(RewardSettings settings)
    {
        int? cost = settings.FixedRefreshCost;
        if (!cost.HasValue)
        {
            return "automatic";
        }
        return cost.Value == 0 ? "free" : cost.Value.ToString();
    }

    private static string RateText(int? rate)
    {
        if (!rate.HasValue)
        {
            return "off (the game's 5%)";
        }
        return $"{rate.Value}%";
    }

    private static string InterestText(int? interestCap)
    {
        if (!interestCap.HasValue)
        {
            return "off (the game's cap of 10)";
        }
        return $"up to {interestCap.Value}";
    }
}
