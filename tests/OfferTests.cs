/*
 * Plays days and refreshes in the shared plugin run to check the offer settings end to end: card
 * counts, unseen cards on refresh, day limits, always-offered rewards, refresh cost and turning
 * the plugin off. Each test begins a new run and adds points before it buys or refreshes. Settings
 * from run.Set revert on dispose, and rewards saved through SaveRewards are emptied at the end so
 * later tests start from an empty list.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.ReduxUI;
using Xunit;

namespace MoreRewards.Tests;

[Collection("plugin")]
public sealed class OfferTests
{
    private readonly PluginRun run;

    public OfferTests(PluginRun run)
    {
        this.run = run;
        run.NewRun();
    }

    [Fact]
    public void OptionCount_shows_that_many_cards_at_day_end_and_on_refresh_and_fewer_when_the_pools_run_dry()
    {
        run.Results.AddSurvivalPoint(50);
        using (run.Set("Rewards", "OptionCount", 5))
        {
            run.World.EndDay();
            // Counting distinct ids catches a card that fills two slots.
            Assert.Equal(5, run.Cards.Distinct().Count());
            run.Results.RefreshSurvivalPlans();
            Assert.Equal(5, run.Cards.Distinct().Count());
            using (run.Set("Rewards", "OptionCount", 20))
                Assert.Contains("short, the day had no more to give", run.LogOf(run.World.EndDay));
            Assert.True(run.Cards.Count < 20);
        }
        run.World.EndDay();
        // Outside the setting's scope, the game's 3 cards return.
        Assert.Equal(3, run.Cards.Count);
    }

    [Fact]
    public void NoRepeatOnRefresh_shows_only_cards_not_seen_that_day_and_a_refresh_with_nothing_new_keeps_the_screen()
    {
        // 1091 is always offered, so it may repeat, while every other card on a refresh must be
        // new.
        run.SaveRewards("""{ "rewards": [ { "id": 1091, "alwaysOffered": true } ] }""");
        run.Results.AddSurvivalPoint(100);
        var popups = new List<string>();
        Ac_PopText_AddPopText.Shown += popups.Add;
        using (run.Set("Cards", "NoRepeatOnRefresh", true))
        {
            run.World.EndDay();
            var seen = run.Cards.ToHashSet();
            // Refreshes go on until the popup appears, at most ten times, and the refresh that
            // shows the popup must leave the cards as they were.
            for (var refresh = 0; refresh < 10 && popups.Count == 0; refresh++)
            {
                var before = run.Cards;
                run.Results.RefreshSurvivalPlans();
                if (popups.Count > 0)
                {
                    Assert.Equal(before, run.Cards);
                    break;
                }
                Assert.Contains(1091, run.Cards);
                Assert.DoesNotContain(run.Cards, id => id != 1091 && seen.Contains(id));
                seen.UnionWith(run.Cards);
            }
        }
        Ac_PopText_AddPopText.Shown -= popups.Add;
        run.SaveRewards("""{ "rewards": [] }""");
        // Exactly one popup was shown, and it says there is nothing new.
        Assert.Equal(["Nothing new to offer"], popups);
    }

    [Fact]
    public void A_reward_past_its_toDay_is_no_longer_offered_and_an_alwaysOffered_one_is_on_every_offer_until_bought()
    {
        run.SaveRewards("""{ "rewards": [ { "id": 1021, "toDay": 1 }, { "id": 1031, "alwaysOffered": true } ] }""");
        run.Results.AddSurvivalPoint(50);
        // Before the day changes, 1021 is valid exactly when the day is 1 or less; on day 2 it is
        // no longer valid.
        Assert.True(run.Planning.IsValidTalentId(1021, false) == run.World._GameTimeManager.GetDay() <= 1);
        run.World._GameTimeManager.Day = 2;
        Assert.False(run.Planning.IsValidTalentId(1021, false));
        run.World.EndDay();
        Assert.Contains(1031, run.Cards);
        run.Results.RefreshSurvivalPlans();
        Assert.Contains(1031, run.Cards);
        // After 1031 is bought, the next refresh leaves it out.
        Assert.True(run.Results.OnBuySurvivalPlan(1031));
        run.Results.RefreshSurvivalPlans();
        Assert.DoesNotContain(1031, run.Cards);
        run.SaveRewards("""{ "rewards": [] }""");
        // Emptying the rewards file makes 1021 valid again on day 2.
        Assert.True(run.Planning.IsValidTalentId(1021, false));
    }

    [Fact]
    public void RefreshCost_is_automatic_free_or_fixed_and_put_back_when_changed_behind_its_back()
    {
        run.Results.AddSurvivalPoint(50);
        // Charged is the points held before one refresh minus the points after it.
        int Charged()
        {
            var before = run.Results.GetSurvivalPoint();
            run.Results.RefreshSurvivalPlans();
            return before - run.Results.GetSurvivalPoint();
        }
        run.World.EndDay();
        using (run.Set("Rewards", "OptionCount", 5))
        {
            run.Wait();
            // Five cards over the game's base of 2 cost 3, and the game's global setting holds 3
            // as well.
            Assert.Equal(3, Charged());
            Assert.Equal(3, run.Config._Config_GlobalSetting_Dict[GameKey.Key_GlobalSetting_RefreshSurvivalCost]._Params1_k__BackingField);
            using (run.Set("Rewards", "RefreshCost", 0))
            {
                run.Wait();
                Assert.Equal(0, Charged());
            }
            using (run.Set("Rewards", "RefreshCost", 7))
            {
                run.Wait();
                Assert.Equal(7, Charged());
                // Setting the game's value to 9 behind the plugin's back is noticed at the next
                // wait and put back to 7.
                GameKey._GlobalSetting_RefreshSurvivalCost = 9;
                Assert.Contains("put back to 7", run.LogOf(() => run.Wait()));
                Assert.Equal(7, Charged());
            }
        }
        run.Wait();
        // Back at the game's three cards, the automatic cost is 2.
        Assert.Equal(2, Charged());
    }

    [Fact]
    public void Enabled_off_brings_back_the_games_cards_and_refresh_cost_and_on_restores_the_settings()
    {
        run.Results.AddSurvivalPoint(50);
        using (run.Set("Rewards", "OptionCount", 6))
        {
            run.Wait();
            var off = run.Set("General", "Enabled", false);
            run.Wait();
            run.World.EndDay();
            // While turned off, the game's 3 cards and its cost of 2 return, even with OptionCount
            // still at 6.
            Assert.Equal(3, run.Cards.Count);
            Assert.Equal(2, GameKey.RefreshCost);
            Assert.Contains("turned off", File.ReadAllText(run.LogFile));
            Assert.Contains("6 rewards, refresh cost automatic", run.LogOf(off.Dispose));
            run.Wait();
            run.World.EndDay();
            Assert.Equal(6, run.Cards.Count);
            // Once turned back on, 6 cards return, and the automatic cost for 6 cards over a base
            // of 2 is 4.
            Assert.Equal(4, GameKey.RefreshCost);
        }
    }
}
