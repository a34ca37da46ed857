/*
 * Tests the reward rules on their own, with no game running: reading a rewards file, layering one
 * file over another, building a plan of table rows, texts, pool edits and grants, and working out
 * perks and payouts. Most tests feed JSON through Plan, which parses it and builds it against the
 * small table set below, then assert on the rows, problems and values that come back. The last
 * test calls the perk and payout helpers directly with hand-made grant records.
 */
using MoreRewards.Core;
using Xunit;

namespace MoreRewards.Tests;

public sealed class RewardRuleTests
{
    // Rewards 100 (next tier 101) and 200, with buffs, a blank condition 1, pools 1 and 2, day 1.
    private sealed class Tables : IRewardTables
    {
        public bool IsReward(int id) => id is 100 or 101 or 200;
        /// <summary>
        /// 300 is a talent but not a reward, so a file that names it fails the talent check rather
        /// than the missing-reward check.
        /// </summary>
        public bool HasTalent(int id) => IsReward(id) || id == 300;
        public bool HasBuff(int id) => id is 1000 or 1010 or 2000;
        public bool HasEffect(int id) => id is 5000 or 5001;
        public bool HasCondition(int id) => id is 1 or 101;
        /// <summary>
        /// A copy of a reward with no condition of its own takes its condition row from this blank
        /// one, as the copy of 100 does below.
        /// </summary>
        public int BlankCondition() => 1;
        public bool HasDay(int day) => day == 1;
        public bool HasPool(int id) => id is 1 or 2;
        public int RewardBuff(int id) => id switch { 100 => 1000, 101 => 1010, 200 => 2000, _ => 0 };
        /// <summary>
        /// Only 101 has a condition, so 100 answers 0 and its copy falls back to the blank
        /// condition 1.
        /// </summary>
        public int RewardCondition(int id) => id == 101 ? 101 : 0;
        /// <summary>
        /// "game:Buff_Default" resolves here to effect 5000; an unknown script such as Buff_Nothing
        /// gives null, which skips the reward.
        /// </summary>
        public int? EffectRunning(string script) => script switch { "Buff/Buff_Default" => 5000, "Buff/Buff_Empty" => 5001, _ => null };
        /// <summary>
        /// A two-level copy of 100 takes its second level from 101 through this.
        /// </summary>
        public int NextTier(int id) => id == 100 ? 101 : 0;
        public IReadOnlyList<DayEntry> GameDays() => [new(1, [new(1, 2), new(2, 1)])];
        /// <summary>
        /// Pool 1 holds five entries and every other pool holds one.
        /// </summary>
        public int PoolSize(int pool) => pool == 1 ? 5 : 1;
    }

    private static RewardPlan Plan(string json) => RewardPlan.Build(RewardFile.Parse(json), new Tables());

    [Fact]
    public void Parse_skips_only_the_entries_that_do_not_read_and_says_why()
    {
        // A truncated object gives exactly one problem, and a top-level array is refused with a
        // message that asks for a single object.
        Assert.Single(RewardFile.Parse("{").Problems);
        Assert.Contains("one { } object", RewardFile.Parse("[]").Problems.Single());
        // Only reward 1 survives. Reward 2 has a fractional cost, reward 3 has both give and
        // gives, and reward 4 has an empty levels list; together with the day's negative amount,
        // that makes four problems.
        var file = RewardFile.Parse("""
            { "rewards": [ { "id": 1 }, { "id": 2, "cost": 1.5 }, { "id": 3, "give": { "effect": "mr:lottery" }, "gives": [] },
                           { "id": 4, "levels": [] } ], "days": [ { "day": 1, "pools": [ { "pool": 1, "amount": -1 } ] } ] }
            """);
        Assert.Equal([1], file.Rewards.Select(reward => reward.Id));
        Assert.Equal(4, file.Problems.Count);
        Assert.Contains("reward #2 was skipped: \"cost\" must be a whole number, not 1.5", file.Problems);
    }

    [Fact]
    public void Over_keeps_this_files_rewards_and_days_Unoffered_and_Without_take_rewards_off_the_offers()
    {
        var top = RewardFile.Parse("""{ "rewards": [ { "id": 1 } ], "days": [ { "day": 1, "pools": [] } ] }""");
        var under = RewardFile.Parse("""
            { "rewards": [ { "id": 1, "cost": 9 }, { "id": 2, "levels": [ {}, {} ], "copyFrom": 100, "pools": { "1": 3 }, "anyDay": 2 },
                           { "id": 5, "give": { "effect": "mr:wind-power" } } ],
              "days": [ { "day": 1, "pools": [ { "pool": 2, "amount": 1 } ] }, { "day": 2, "pools": [] } ] }
            """);
        // The top file wins for each id, so reward 1 loses the under file's cost of 9 and day 1
        // keeps its empty pools. Reward 2, reward 5 and day 2 come only from the under file and
        // are added after.
        var both = top.Over(under);
        Assert.Equal([1, 2, 5], both.Rewards.Select(reward => reward.Id));
        Assert.Null(both.Rewards[0].Cost);
        Assert.Empty(both.Days[0].Pools);
        Assert.Equal(2, both.Days.Count);
        // Only reward 2, the one entry with a copyFrom, is kept. It has its pools and anyDay
        // cleared and an Available field set, and all days are dropped.
        var unoffered = under.Unoffered();
        var copy = unoffered.Rewards.Single();
        Assert.Equal((2, 0, (int?)null), (copy.Id, copy.Pools.Count, copy.AnyDay));
        Assert.Contains(copy.Fields, field => field.Field == "Available");
        Assert.Empty(unoffered.Days);
        // Without drops reward 5, whose give is the named effect.
        Assert.Equal([1, 2], under.Without("mr:wind-power").Rewards.Select(reward => reward.Id));
    }

    [Fact]
    public void A_copied_reward_becomes_a_chain_of_new_tiers_with_numbered_names_and_its_own_conditions()
    {
        var plan = Plan("""{ "rewards": [ { "id": 400, "copyFrom": 100, "name": "Boots", "needs": [200], "levels": [ {}, { "cost": 9 } ], "pools": { "1": 4 } } ] }""");
        Assert.Empty(plan.Problems);
        var rewards = plan.Rows.Where(row => row.Table == Table.Reward).ToList();
        Assert.Equal([(400, (int?)100), (401, 101)], rewards.Select(row => (row.Id, row.CopyFrom)));
        var conditions = plan.Rows.Where(row => row.Table == Table.Condition).ToList();
        // Condition 400 comes from blank condition 1 because 100 has none, while 401 comes from
        // 101's own condition.
        Assert.Equal([(400, (int?)1), (401, 101)], conditions.Select(row => (row.Id, row.CopyFrom)));
        // Level II's condition needs only level I, 400; the file's need of 200 is not put on it.
        Assert.Equal([400], ((FieldValue.Numbers)conditions[1].Fields.Single(field => field.Field == "TalentNeed").Value).Values);
        Assert.Equal(["Boots I", "Boots II"], plan.Texts.Where(text => text.Key.Contains("_Name_")).Select(text => text.En));
        // The pool weight of 4 is given to each level.
        Assert.Equal([new PoolEdit(1, 400, 4), new PoolEdit(1, 401, 4)], plan.Pools);
    }

    [Fact]
    public void Gives_make_buffs_and_effects_with_companions_and_grants_and_a_bad_give_skips_the_reward()
    {
        // Reward 200 has two gives: a game buff with a field and the mod's lottery. Reward 100
        // names a script the tables don't run, and reward 101 names an mr effect that does not
        // exist.
        var plan = Plan("""
            { "rewards": [ { "id": 200, "gives": [ { "effect": "game:Buff_Default", "fields": { "MoveSpeed": 1 } }, { "effect": "mr:lottery", "fields": { "IntValue0": 2 } } ] },
                           { "id": 100, "give": { "effect": "game:Buff_Nothing" } }, { "id": 101, "give": { "effect": "mr:nothing" } } ] }
            """);
        // The first give becomes the level buff 2000, and the second gets a new companion buff
        // 2001.
        Assert.Equal((2000, 2001), (plan.Companions.Single().LevelBuff, plan.Companions.Single().Buffs.Single()));
        Assert.Equal("lottery", plan.Grants.Single().Effect);
        // Each buff gets an effect row just before it, numbered 200002000 and 200002001 for reward
        // 200's buffs 2000 and 2001.
        Assert.Equal([(Table.Effect, 200002000), (Table.Buff, 2000), (Table.Effect, 200002001), (Table.Buff, 2001)],
            plan.Rows.Where(row => row.Table != Table.Reward).Select(row => (row.Table, row.Id)));
        Assert.Contains("reward 100 was skipped: no effect in the game runs \"game:Buff_Nothing\"", plan.Problems);
        Assert.Contains(plan.Problems, problem => problem.StartsWith("reward 101 was skipped: \"give\" is \"mr:nothing\", which More Rewards does not have"));
    }

    [Fact]
    public void Missing_and_duplicate_ids_pools_and_days_are_problems_and_anyDay_weights_go_to_the_main_pools()
    {
        // This file holds five faults: reward 500 missing with no copyFrom, 300 a talent, a second
        // 200, pool 7 unknown, and day 3 absent from the game's days.
        var plan = Plan("""
            { "rewards": [ { "id": 500 }, { "id": 300 }, { "id": 200, "anyDay": 3, "toDay": 4, "alwaysOffered": true }, { "id": 200 },
                           { "id": 101, "pools": { "7": 1 } } ],
              "days": [ { "day": 3, "pools": [] }, { "day": 1, "pools": [ { "pool": 2, "amount": 0 }, { "pool": 1, "amount": 3 } ] } ] }
            """);
        Assert.Equal(5, plan.Problems.Count);
        Assert.Contains("reward 500 was skipped: the game has no such reward; give a copyFrom to make a new one", plan.Problems);
        Assert.Contains("reward 300 was skipped: that ID is a talent, not an end-of-day reward", plan.Problems);
        Assert.Contains("reward 200 was skipped: reward 200 is already used by an entry above it", plan.Problems);
        Assert.Contains("reward 101 was skipped: the game has no pool 7", plan.Problems);
        Assert.Contains("day 3 is not in the game's day table", plan.Problems);
        // Day 1's pool 2 with amount 0 is dropped, which leaves only pool 1 with amount 3.
        Assert.Equal((1, 1, 3), (plan.Days.Single().Day, plan.Days.Single().Pools.Single(), plan.Days.Single().Amounts.Single()));
        // The anyDay of 3 on reward 200 becomes a weight of 3 in pool 1, its toDay goes to
        // LastDays, and alwaysOffered lists it.
        Assert.Equal([new PoolEdit(1, 200, 3)], plan.Pools);
        Assert.Equal(4, plan.LastDays[200]);
        Assert.Equal([200], plan.AlwaysOffered);
    }

    [Fact]
    public void Perks_count_owned_grants_and_payouts_clamp_their_numbers()
    {
        FieldSet Whole(string field, double value) => new(field, new FieldValue.Number(value));
        MrGrant[] grants =
        [
            new("more-cards", 1, [Whole("IntValue0", 2)]), new("more-cards", 2, [Whole("IntValue0", 5)]),
            new("investor", 1, [Whole("IntValue0", 3), Whole("IntValue1", 4)]),
            new("lottery", 3, [Whole("IntValue0", -5), Whole("IntValue1", -9)]),
            new("supply-crate", 3, [new("Items", new FieldValue.Numbers([7, 0, 9])), new("Counts", new FieldValue.Numbers([3, 4]))]),
        ];
        // Only grants whose second value passes the owned check count. More-cards at 1 gives 2 and
        // the investor at 1 gives 3 and 4, while the grants at 2 and 3 add nothing.
        Assert.Equal(new Perks(2, 0, 0, 0, 3, 4), Perks.Of(grants, id => id == 1));
        // Negative lottery bounds of -5 and -9 clamp to 0.
        Assert.Equal([new PointRange(0, 0)], Payouts.LotteriesOf(grants, 3));
        // Item 0 is dropped, and item 9 has no count of its own, so it gets 1.
        Assert.Equal([new CrateItem(7, 3), new CrateItem(9, 1)], Payouts.CratesOf(grants, 3));
        // The picker returns its upper argument and the result is 6 for a range of 2 to 5, so the
        // upper bound Draw passes is one past the range.
        Assert.Equal(6, Payouts.Draw(new PointRange(2, 5), (least, most) => most));
        // The line of 3 takes in 1, which 3 needs, and 5, which needs 3; 8 is not linked and is
        // left out.
        Assert.Equal([1, 3, 5], RewardLine.Of(3, new Dictionary<int, IReadOnlyList<int>> { [5] = [3], [3] = [1], [8] = [] }).Order());
    }
}
