/*
 * Tests OfferPlan, RefreshCost and CostKeeper as plain functions with hand-made draws, so every
 * offer is predictable. The game's own picks are passed as id lists such as [100, 101, 200]. An
 * OfferAsk carries the card count, locks, the unwanted-card test and the always-offered ids.
 */
using MoreRewards.Core;
using Xunit;

namespace MoreRewards.Tests;

public sealed class OfferRuleTests
{
    // Draws the lowest id of the group's range (group 1: 100.., group 2: 200..) not yet offered.
    private static RewardDraw Range(int size) => (group, offered) =>
        Enumerable.Range(group * 100, size).Cast<int?>().FirstOrDefault(id => !offered.Contains(id!.Value));

    private static readonly RewardGroup[] Groups = [new(1, 2), new(2, 1)];

    [Fact]
    public void Day_keeps_locks_in_their_slots_drops_unwanted_game_picks_and_tops_up_from_the_days_groups()
    {
        // Five cards are asked for, with 7 locked in slot 1, 100 unwanted and 9 always offered.
        var ask = new OfferAsk(5, 0, 0, [new RewardLock(7, 1)], id => id == 100, Always: [9]);
        var offer = OfferPlan.Day([100, 101, 200], ask, Groups, Range(5));
        Assert.Equal(5, offer.Count);
        Assert.Equal(7, offer[1]);
        Assert.Contains(9, offer);
        Assert.DoesNotContain(100, offer);
        Assert.Equal(offer.Count, offer.Distinct().Count());
    }

    [Fact]
    public void Day_without_groups_trusts_the_game_and_a_dry_day_gives_fewer()
    {
        var ask = new OfferAsk(5, 0, 0, [], _ => false);
        // With no groups, the game's three picks come back unchanged although five were asked for.
        // With Range(2), the groups hold only 100, 101, 200 and 201, so the day ends at 4.
        Assert.Equal([100, 101, 200], OfferPlan.Day([100, 101, 200], ask, null, Range(5)));
        Assert.Equal(4, OfferPlan.Day([100, 101, 200], ask, Groups, Range(2)).Count);
    }

    [Fact]
    public void Refresh_with_no_repeat_draws_only_unseen_and_keeps_the_screen_only_for_held_cards_without_a_game_pin()
    {
        // none is a draw that finds nothing. With NoRepeat and no cards given, the offer is empty,
        // and the screen is kept only while 9 is held and no game pin is set.
        RewardDraw none = (_, _) => null;
        var ask = new OfferAsk(3, 0, 0, [], _ => false, NoRepeat: true, Always: [9]);
        var offer = OfferPlan.Refresh([], ask, Groups, none, Range(5));
        Assert.Empty(offer);
        Assert.True(OfferPlan.KeepsScreen(offer, ask));
        Assert.False(OfferPlan.KeepsScreen(offer, ask with { GamePin = 4 }));
        Assert.False(OfferPlan.KeepsScreen(offer, ask with { Always = [] }));
        // Given 100, the offer is the always-offered 9 followed by 100. With NoRepeat off,
        // Range(5) fills it to 3.
        Assert.Equal([9, 100], OfferPlan.Refresh([100], ask, Groups, none, Range(5)));
        Assert.Equal(3, OfferPlan.Refresh([100], ask with { NoRepeat = false }, Groups, none, Range(5)).Count);
    }

    [Fact]
    public void Replace_redraws_only_the_slot_and_never_brings_the_old_card_back()
    {
        var ask = new OfferAsk(3, 0, 0, [], _ => false);
        // Slot 1 is redrawn without bringing 101 back. Slot 3 is past the end, so the offer is
        // unchanged.
        Assert.Equal([100, 201, 200], OfferPlan.Replace([100, 101, 200], 1, ask, Groups, Range(5)));
        Assert.Equal([100, 101, 200], OfferPlan.Replace([100, 101, 200], 3, ask, Groups, Range(5)));
    }

    [Fact]
    public void Automatic_refresh_cost_rises_by_one_for_every_two_cards_and_the_settings_are_clamped()
    {
        // With a base of 2, 3 cards cost 2, 4 and 5 cost 3, 6 costs 4 and 10 cost 6. A base of 0
        // stays free at any count.
        Assert.Equal([2, 3, 3, 4, 6], new[] { 3, 4, 5, 6, 10 }.Select(count => RefreshCost.Auto(2, count)));
        Assert.Equal(0, RefreshCost.Auto(0, 10));
        Assert.Equal(7, RefreshCost.Target(2, RewardSettings.From(10, 7)));
        // An OptionCount of 1 becomes 3 and 25 becomes 20. A fixed cost of -5 means automatic, and
        // 150 is held to 99.
        var low = RewardSettings.From(1, -5);
        Assert.Equal((3, (int?)null), (low.OptionCount, low.FixedRefreshCost));
        var high = RewardSettings.From(25, 150);
        Assert.Equal((20, (int?)99), (high.OptionCount, high.FixedRefreshCost));
    }

    [Fact]
    public void CostKeeper_writes_the_target_puts_it_back_when_changed_and_follows_free_refreshes()
    {
        // Five cards on automatic over the game's 2 target 3. The keeper writes 3 once, stays
        // quiet while it reads 3 and puts 3 back when it finds 9. Free refreshes write 0, and the
        // game's settings write the game's own 2.
        var keeper = new CostKeeper(RewardSettings.From(5, -1));
        Assert.Equal(new CostWrite(3, 2, false), keeper.Next(2));
        Assert.Null(keeper.Next(3));
        Assert.Equal(new CostWrite(3, 2, true), keeper.Next(9));
        keeper.UseFree(true);
        Assert.Equal(new CostWrite(0, 2, false), keeper.Next(3));
        keeper.UseFree(false);
        keeper.Use(RewardSettings.Game);
        Assert.Equal(new CostWrite(2, 2, false), keeper.Next(0));
    }
}
