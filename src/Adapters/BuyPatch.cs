/*
 * Before snapshots survival points and the owned-plan count around the game's reward buy, and
 * After compares them to tell a real or free buy from a refused click. On a buy, After adds
 * lottery draws to survival points, puts crate items into the bag or onto the ground, and for a
 * re-roll reward adds its ban tokens as free bans. It then tells OfferPatch and PerkWatch. Apply
 * must run first to set the hooks and callbacks.
 */
using MoreRewards.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using ExiledToolkit.Game;
using System;
using System.Collections.Generic;

namespace MoreRewards.Adapters;

/// <summary>Pays out what a reward bought now shows up as: lottery tickets, supply crates, and a
/// negative point cost's worth of free bans.</summary>
internal static class BuyPatch
{
    /// <summary>
    /// Turns an item's Life into the time left given to the bag or the drop, e.g. Life 3 gives 72.
    /// </summary>
    private const int HoursPerDay = 24;
    private const string Doing = "paying out a bought reward";
    private static readonly Random Dice = new();

    private static PatchKit? _hooks;
    /// <summary>
    /// Do-nothing defaults that Apply replaces, so a call before Apply logs nothing, tells nothing
    /// and finds no grants.
    /// </summary>
    private static Action<string> _log = _ => { };
    private static Action<string, string> _tell = (_, _) => { };
    private static Func<IReadOnlyList<MrGrant>> _grants = () => Array.Empty<MrGrant>();

    /// <summary>What a successful buy is measured by against a failed one.</summary>
    internal readonly record struct BuyMark(int Points, int Owned);

    public static void Apply(PatchKit hooks, Func<IReadOnlyList<MrGrant>> grants,
        Action<string, string> tell, Action<string> log)
    {
        _hooks = hooks;
        _grants = grants;
        _tell = tell;
        _log = log;
        hooks.Patch(
            typeof(BuyPatch), typeof(SurvivalResultsManager), nameof(SurvivalResultsManager.OnBuySurvivalPlan),
            [typeof(int)],
            nameof(Before), nameof(After), null, "hooked buying a reward",
            "lottery tickets and supply crates pay out nothing, and new perks show up within a second instead of at once");
    }

    // Checked around the click instead of trusting its return value.
    private static void Before(SurvivalResultsManager __instance, out BuyMark __state)
    {
        // A null manager counts as 0 points; Harmony hands this snapshot to After as __state.
        __state = new BuyMark(__instance?.GetSurvivalPoint() ?? 0, OwnedCount());
    }

    private static void After(SurvivalResultsManager __instance, int talentId, BuyMark __state)
    {
        try
        {
            if (!LiveScreen.IsOn || __instance == null)
            {
                return;
            }
            // Null without a config manager or a talent row; then neither the free-buy check nor
            // the re-roll check passes.
            var row = GameSingleton.Existing<ConfigManager>()?.Get_Config_Talent(talentId);
            // Either change counts as a purchase, e.g. points falling from 120 to 100, or owned
            // plans rising from 3 to 4.
            var paid = __instance.GetSurvivalPoint() < __state.Points || OwnedCount() > __state.Owned;
            // A reward costing zero or less moves neither measure, so with a living role it pays
            // out even though nothing changed.
            if (!paid && !IsFreeBuy(row))
            {
                return;   // nothing was bought: a cannot-afford click
            }
            var grants = _grants();
            PayLotteries(__instance, Payouts.LotteriesOf(grants, talentId));
            GiveItems(Payouts.CratesOf(grants, talentId));
            // A re-roll reward adds its ban tokens to the free bans.
            if (row?.IsReget == true)
            {
                LiveScreen.AddFreeBans(Payouts.BanTokensOf(grants, talentId));
            }
            OfferPatch.Bought(talentId);
            PerkWatch.Refresh();
        }
        catch (Exception e)
        {
            _hooks?.Fail(Doing, e);
        }
    }

    private static bool IsFreeBuy(Config_Talent? row) =>
        row is { LvUpCost: <= 0 } && RunGame.Role() is { IsDead: false };

    private static int OwnedCount() => RunGame.Planning()?._SaveCache_k__BackingField?.Count ?? 0;

    private static void PayLotteries(SurvivalResultsManager results, IReadOnlyList<PointRange> lotteries)
    {
        foreach (var lottery in lotteries)
        {
            var cost = Payouts.Draw(lottery, Dice.Next);
            // Only a positive draw is added, but every draw, including zero or negative, is
            // announced and logged.
            if (cost > 0)
            {
                results.AddSurvivalPoint(cost);
            }
            _tell($"Lottery ticket: {cost} survival points", $"彩票：{cost} 生存点");
            _log($"lottery ticket paid {cost} survival points ({lottery.Least} to {lottery.Most})");
        }
    }

    // Into the bag where it fits; the rest is dropped on the ground.
    private static void GiveItems(IReadOnlyList<CrateItem> crate)
    {
        if (crate.Count == 0)
        {
            return;
        }
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var config = GameSingleton.Existing<ConfigManager>();
        var role = world?._AgentManager?.GetLeadingRole();
        // Without a world, config, leading role or item manager, the crate gives nothing and says
        // nothing.
        if (world is null || config is null || role is null || world._ItemManager is not { } bag)
        {
            return;
        }
        var hour = world._GameTimeManager?.GetHour() ?? 0;
        var notes = new List<string>();
        var anyLost = false;
        foreach (var (item, count) in crate)
        {
            if (config.Get_Config_Item(item) is not { } row)
            {
                continue;
            }
            var timeLeft = HoursPerDay * row.Life;
            var gained = IntoBag(bag, role.InstanceId, item, count, hour, timeLeft);
            var lost = count - gained;
            // E.g. 5 are wanted and 3 fit: the other 2 are dropped with the same hour and time
            // left.
            if (lost > 0)
            {
                world._DropItemManager?.DropItem(item, lost, hour, timeLeft);
            }
            anyLost |= lost > 0;
            // Lists the full count wherever the items went, and falls back to the item id when
            // there is no local name.
            notes.Add($"{count} {ConstantTextTools.GetLocalText(row.ItemName) ?? item.ToString()}");
        }
        if (notes.Count == 0)
        {
            return;
        }
        var what = string.Join(", ", notes);
        _tell("Supply crate: " + what + (anyLost ? " (your bag was full, so some are on the ground)" : ""),
              "补给箱：" + what + (anyLost ? "（背包已满，部分物品掉在地上）" : ""));
        _log("supply crate gave " + what + (anyLost ? ", some on the ground" : ""));
    }

    private static int IntoBag(ItemManager bag, long owner, int item, int count, int hour, int timeLeft)
    {
        // Adds one at a time so a partial fit is counted, and returns how many went in before the
        // first refusal.
        for (var i = 0; i < count; i++)
        {
            if (!bag.TryAddItemToBag(owner, item, 1, hour, timeLeft, 0, 1f, null, 0,
                    null, null, 0, 0, false, false, false, false, 0))
            {
                return i;
            }
        }
        return count;
    }
}
