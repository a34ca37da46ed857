/*
 * Checks the Rewards tab's pure parts against one fixed game snapshot holding a single reward.
 * These are the script call that hands the page its data, the save check that turns submitted text
 * into a write or a refusal, and the helpers that trim icon paths and inbox messages.
 */
using MoreRewards.Core;
using Xunit;

namespace MoreRewards.Tests;

public sealed class TabRuleTests
{
    /// <summary>
    /// The level has an ID, a nonzero MoveSpeed and a zero SatietyMax, so the data call can be seen
    /// to keep only MoveSpeed, and its icon path starts with ../ to show trimming.
    /// </summary>
    private static readonly GameSnapshot Game = GameSnapshot.Empty with
    {
        Rewards =
        [
            new GameReward(7, 1, "../../icons/a.png", "A", [], [], new GameRules(false, 0, [], 0, 0, []),
                [new GameRewardLevel(7, 3, new LocalText("Axe", "斧"), new LocalText("", ""), "Buff/Buff_Default",
                    [new FieldSet("ID", new FieldValue.Number(9)), new FieldSet("MoveSpeed", new FieldValue.Number(0.5)), new FieldSet("SatietyMax", new FieldValue.Number(0))],
                    [new PoolEntry(1, 4)])]),
        ],
    };

    [Fact]
    public void The_data_call_carries_the_game_rewards_the_file_and_the_problems_of_the_file_and_of_the_start()
    {
        // The file's reward 1 has a text cost, which yields a skip problem, while extraIds lists
        // 40, the one id in the built-in text.
        var data = RewardsPage.DataCall(Game, """{ "rewards": [ { "id": 1, "cost": "x" } ] }""", ["from the start"],
            new BuiltInRewards(null, """{ "rewards": [ { "id": 40 } ] }"""), 5);
        Assert.StartsWith("window.__slmrRewards&&window.__slmrRewards.data({\"windPower\":false,\"cards\":5,\"builtIn\":{\"rewards\":[{\"id\":40}]},\"extraIds\":[40]", data);
        Assert.Contains("\"icon\":\"icons/a.png\"", data);
        Assert.Contains("\"script\":\"Buff_Default\",\"values\":{\"MoveSpeed\":0.5},\"pools\":{\"1\":4}", data);
        Assert.Contains("\"file\":{\"rewards\":[{\"id\":1,\"cost\":\"x\"}]}", data);
        Assert.Contains("\"from the start\"]})", data);
        Assert.Contains("\"problems\":[\"reward #1 was skipped", data);
        Assert.Contains("\"file\":null,\"problems\":[\"the rewards file could not be read\"", RewardsPage.DataCall(Game, null, [], BuiltInRewards.None));
    }

    [Fact]
    public void A_save_is_written_indented_with_its_comments_dropped_or_refused_with_its_problems()
    {
        // The input has a line comment and a trailing comma; both are accepted and absent from the
        // two-space-indented text, which ends with a newline.
        var write = Assert.IsType<SaveCheck.Write>(RewardsPage.CheckSave("{ \"rewards\": [], // mine\n \"days\": [], }"));
        Assert.Equal("{\n  \"rewards\": [],\n  \"days\": []\n}\n", write.Text.ReplaceLineEndings("\n"));
        var refused = Assert.IsType<SaveCheck.Refused>(RewardsPage.CheckSave("""{ "rewards": [ {} ] }"""));
        Assert.Equal(["reward #1 was skipped: \"id\" is missing"], refused.Problems);
        // Only leading ../ segments are removed; an inner .. stays as it is.
        Assert.Equal("icons/a.png", RewardsPage.FromRoot("../../icons/a.png"));
        Assert.Equal("icons/../a.png", RewardsPage.FromRoot("icons/../a.png"));
        Assert.Equal("save|{}", RewardsPage.Verb("slmod|morerewards|rewards|save|{}"));
    }
}
