/*
 * Drives the loaded plug-in through whole runs to check rewards end to end. Each test starts a
 * fresh run with 200 extra survival points, then saves a rewards file or flips a setting and waits
 * out the once-a-second check. It then asserts on the game's config tables, the dealt cards, the
 * points, the bag and the leading role's buffs. Tests that save a file or flip a setting put it
 * back, because the plug-in and config are shared by every test in the collection.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using MoreRewards.Adapters;
using Xunit;

namespace MoreRewards.Tests;

[Collection("plugin")]
public sealed class RewardsTests
{
    private readonly PluginRun run;

    public RewardsTests(PluginRun run)
    {
        this.run = run;
        run.NewRun();
        // NewRun starts with 20 points, so each test begins with 220.
        run.Results.AddSurvivalPoint(200);
    }

    /// <summary>
    /// This file makes 1401 a new copy of 1011 with a weight of 60 and a name in two languages,
    /// makes 1001 cost 1, names a missing 9999, and narrows day 1 to pool 1.
    /// </summary>
    private const string File = """
        { "rewards": [
            { "id": 1401, "copyFrom": 1011, "cost": 3, "pools": { "1": 60 }, "name": { "en": "Camp Stew", "zh": "营地炖菜" } },
            { "id": 1001, "cost": 1 },
            { "id": 9999 } ],
          "days": [ { "day": 1, "pools": [ { "pool": 1, "amount": 3 } ] } ] }
        """;

    private BuffComponent Buffs => AgentTools.GetAgentComponent<BuffComponent>(run.World._AgentManager.GetLeadingRole());

    [Fact]
    public void The_rewards_file_applies_its_rewards_texts_pools_and_days_logs_its_problems_and_is_undone_on_change()
    {
        // Problems are written to the mod's log with a "rewards file:" prefix.
        Assert.Contains("rewards file: reward 9999 was skipped: the game has no such reward", run.LogOf(() => run.SaveRewards(File)));
        var stew = run.Config.Get_Config_Talent(1401);
        Assert.Equal("Camp Stew", run.Config._customCache_k__BackingField._EnglishLanguageMap_k__BackingField[stew.Name]);
        Assert.Equal("营地炖菜", run.Config._customCache_k__BackingField._ChineseLanguageMap_k__BackingField[stew.Name]);
        Assert.Equal(1, run.Config.Get_Config_Talent(1001).LvUpCost);
        Assert.Equal([1], run.Config.GetDailyRandomConfig(1).RandomPlanID.ToList());
        // Ends up to ten days until the new reward is dealt, which its weight of 60 in pool 1
        // makes likely.
        for (var day = 0; day < 10 && !run.Cards.Contains(1401); day++) run.World.EndDay();
        Assert.Contains(1401, run.Cards);
        Assert.True(run.Results.OnBuySurvivalPlan(1401));

        // Reloading the game data from disk drops the edits; after one wait they are applied
        // again.
        ConfigManager.Load(PluginRun.DataFile);
        run.Wait();
        Assert.Equal(1, run.Config.Get_Config_Talent(1001).LvUpCost);
        Assert.NotNull(run.Config.Get_Config_Talent(1401));

        // An empty file undoes every edit: 1001 goes back to cost 4 and day 1 gets both pools
        // back. The copy 1401 stays in the table but is no longer offered.
        run.SaveRewards("""{ "rewards": [] }""");
        Assert.Equal(4, run.Config.Get_Config_Talent(1001).LvUpCost);
        Assert.Equal(0, run.Config.Get_Config_Talent(1401).Available);
        Assert.Equal([1, 2], run.Config.GetDailyRandomConfig(1).RandomPlanID.ToList());
    }

    [Fact]
    public void ExtraRewards_offers_the_extra_rewards_and_off_leaves_only_their_unoffered_copies()
    {
        // Reads pool 1's id list straight from the game's config.
        bool InPool(int id) => run.Config._Config_RandomGroup_Dict[1]._IdList_k__BackingField.Contains(id);
        var on = run.Set("Rewards", "ExtraRewards", true);
        run.Wait();
        Assert.True(InPool(1201) && InPool(1101));
        Assert.Equal(1, run.Config.Get_Config_Talent(1201).Available);
        // Disposing the setting's undo turns ExtraRewards off, and the mod logs it.
        Assert.Contains("extra rewards off", run.LogOf(on.Dispose));
        run.Wait();
        // With the setting off, the extra rewards leave pool 1 and 1201 remains with Available 0.
        Assert.False(InPool(1201) || InPool(1101));
        Assert.Equal(0, run.Config.Get_Config_Talent(1201).Available);
    }

    [Fact]
    public void Perks_of_owned_rewards_add_cards_locks_free_refreshes_free_bans_and_interest()
    {
        using var extra = run.Set("Rewards", "ExtraRewards", true);
        run.Wait();
        // The five extra rewards together give two locks, two free bans, a fourth card, one free
        // refresh and interest.
        foreach (var id in new[] { 1201, 1202, 1203, 1204, 1205 }) Assert.True(run.Results.OnBuySurvivalPlan(id));
        run.Wait();
        Assert.Equal((2, 2), (LiveScreen.Settings.MaxLocked, LiveScreen.FreeBansLeft));
        run.World.EndDay();
        Assert.Equal(4, run.Cards.Count);
        run.Wait();
        var before = run.Results.GetSurvivalPoint();
        // The first refresh after the wait costs nothing, and the second one costs points.
        run.Results.RefreshSurvivalPlans();
        Assert.Equal(before, run.Results.GetSurvivalPoint());
        run.Wait();
        before = run.Results.GetSurvivalPoint();
        run.Results.RefreshSurvivalPlans();
        Assert.True(run.Results.GetSurvivalPoint() < before);
        // Spends down to exactly 400 points, so the day's settlement pays 15 in interest.
        run.Results.TrySpendSurvivalPoint(run.Results.GetSurvivalPoint() - 400);
        run.Results.SettleDailySurvivalPoints();
        Assert.Equal(15, run.Results.LastInterest);
    }

    [Fact]
    public void Buying_pays_out_lottery_tickets_supply_crates_and_the_ban_tokens_of_a_reget_reward()
    {
        using var extra = run.Set("Rewards", "ExtraRewards", true);
        run.SaveRewards("""{ "rewards": [ { "id": 1402, "copyFrom": 1031, "cost": 1, "give": { "effect": "mr:ban-tokens", "fields": { "IntValue0": 3 } } } ] }""");
        var before = run.Results.GetSurvivalPoint();
        Assert.Contains("lottery ticket paid", run.LogOf(() => run.Results.OnBuySurvivalPlan(1207)));
        // The net change in points, plus 5, must lie between 2 and 12, so it runs from -3 to 7.
        Assert.InRange(run.Results.GetSurvivalPoint() - before + 5, 2, 12);
        var bag = run.World._ItemManager.Bag;
        // Fills the bag until two slots are left, so the crate's five items of 401 split into 2 in
        // the bag and 3 on the ground.
        bag.AddRange(Enumerable.Repeat((402, 0, 0), ItemManager.Capacity - 2));
        Assert.Contains("supply crate gave 5 Glass, some on the ground", run.LogOf(() => run.Results.OnBuySurvivalPlan(1206)));
        Assert.Equal(2, bag.Count(item => item.Item == 401));
        Assert.Contains((401, 3), run.World._DropItemManager.Ground);
        var bans = LiveScreen.FreeBansLeft;
        // Reward 1402, saved above, gives three ban tokens through mr:ban-tokens.
        run.Results.OnBuySurvivalPlan(1402);
        Assert.Equal(bans + 3, LiveScreen.FreeBansLeft);
        run.SaveRewards("""{ "rewards": [] }""");
    }

    [Fact]
    public void A_reward_with_several_gives_adds_its_companion_buffs_and_removing_the_first_removes_them()
    {
        run.SaveRewards("""
            { "rewards": [ { "id": 1403, "copyFrom": 1001, "cost": 1, "gives": [
                { "effect": "game:Buff_Default", "fields": { "MoveSpeed": 0.5 } },
                { "effect": "game:Buff_Trap_Damage", "fields": { "IntValue0": 5 } } ] } ] }
            """);
        Assert.True(run.Results.OnBuySurvivalPlan(1403));
        // Each give gets a buff numbered from the reward id times ten plus its place: 14030 and
        // 14031.
        Assert.Equal([14030, 14031], Buffs.Buffs);
        // Removing the first buff also removes its companion.
        Buffs.RemoveBuff(14030);
        Assert.Empty(Buffs.Buffs);
        run.SaveRewards("""{ "rewards": [] }""");
    }

    [Fact]
    public void With_Wind_Power_loaded_an_owned_wind_reward_raises_its_multiplier()
    {
        // PluginRun registers Wind Power before loading the mod, so owning 1301 lifts its
        // multiplier from 1 to 1.25.
        Assert.Equal(1f, WindPower.WindBoosts.Multiplier());
        Assert.True(run.Results.OnBuySurvivalPlan(1301));
        Assert.Equal(1.25f, WindPower.WindBoosts.Multiplier());
    }
}
