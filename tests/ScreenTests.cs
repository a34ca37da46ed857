/*
 * Tests the rewards screen's buttons inside the loaded plug-in. Each test starts a run with 100
 * extra points and puts a SentScripts in place as the web view. Click posts a message into the
 * page inbox and steps one frame, and the asserts then read the game state and the last script
 * sent for a named page call. Dispose takes the view away so that other tests do not record
 * scripts.
 */
using ExiledToolkit.Web;
using GameCore.HotUpdate.ReduxUI;
using MoreRewards.Adapters;
using Xunit;

namespace MoreRewards.Tests;

// The rewards screen's buttons, as the page posts them into the toolkit's inbox; what the plug-in
// sends back to the page is kept instead of run in a browser.
[Collection("plugin")]
public sealed class ScreenTests : IDisposable
{
    private readonly PluginRun run;
    /// <summary>
    /// Scripts are found by this global name followed by the call, such as
    /// "__slmorerewards.toast(".
    /// </summary>
    private readonly SentScripts sent = new("__slmorerewards");

    public ScreenTests(PluginRun run)
    {
        this.run = run;
        run.NewRun();
        run.Results.AddSurvivalPoint(100);
        WebUi.View = sent;
    }

    public void Dispose() => WebUi.View = null;

    private void Click(string message)
    {
        PageInbox.Post("slmod|morerewards|" + message);
        // One frame lets the plug-in handle the inbox before the asserts run.
        UnityEngine.Frames.Step();
    }

    private bool Pinned(int id) => State_Web_RogueSelect.Current.List.Single(card => card.Id.Value == id).Pinned.Value;

    [Fact]
    public void Lock_pins_with_the_game_then_holds_extra_locks_into_the_next_day_until_all_are_in_use()
    {
        // With 5 cards and 3 locks, slot 0 becomes the game's own pin, slots 1 and 2 become extra
        // locks, and the fourth click is refused.
        using var count = run.Set("Rewards", "OptionCount", 5);
        using var locks = run.Set("Locks", "MaxLocked", 3);
        run.World.EndDay();
        var cards = run.Cards;
        for (var slot = 0; slot < 4; slot++) Click($"pin|{cards[slot]}|{slot}");
        Assert.Equal(cards[0], run.Results._pinnedPlanId);
        Assert.True(Pinned(cards[1]) && Pinned(cards[2]) && !Pinned(cards[3]));
        Assert.Contains("All 3 locks are in use", sent.Last("toast"));
        run.World.EndDay();
        Assert.Equal(cards[..3], run.Cards[..3]);
    }

    [Fact]
    public void Ban_spends_its_cost_or_a_free_ban_deals_a_new_card_and_the_reward_never_comes_back()
    {
        run.World.EndDay();
        var (banned, points) = (run.Cards[1], run.Results.GetSurvivalPoint());
        // The ban costs 2 points, and a new card is dealt so three remain.
        Click($"ban|{banned}|1");
        Assert.Equal(points - 2, run.Results.GetSurvivalPoint());
        Assert.Equal(3, run.Cards.Count);
        Assert.DoesNotContain(banned, run.Cards);
        Assert.Contains("Banned: ", sent.Last("toast"));
        // With a free ban the second ban costs nothing.
        LiveScreen.AddFreeBans(1);
        Click($"ban|{run.Cards[0]}|0");
        Assert.Equal(points - 2, run.Results.GetSurvivalPoint());
        Assert.Contains("free ban, 0 left", sent.Last("toast"));
        for (var day = 0; day < 6; day++)
        {
            run.World.EndDay();
            Assert.DoesNotContain(banned, run.Cards);
        }
        // With 1 point left, the next ban is refused.
        run.Results.TrySpendSurvivalPoint(run.Results.GetSurvivalPoint() - 1);
        Click($"ban|{run.Cards[2]}|2");
        Assert.Contains("Banning costs 2 survival points", sent.Last("toast"));
    }

    [Fact]
    public void BanWholeLine_bans_every_level_and_Unban_gives_back_its_refund()
    {
        using var line = run.Set("Cards", "BanWholeLine", true);
        run.World.EndDay();
        // Puts 1002 in slot 0, and the wait of 1.5 seconds lets the screen pick up the change.
        State_Web_RogueSelect.Current.CachedSurvivalPlanIds[0] = 1002;
        run.Wait(1.5);
        var points = run.Results.GetSurvivalPoint();
        Click("ban|1002|0");
        // BanWholeLine bans every level of 1002's line.
        Assert.True(LiveScreen.Book.IsBanned(1001) && LiveScreen.Book.IsBanned(1003));
        Click("bans");
        Assert.Contains("Sturdy Boots I", sent.Last("bans"));
        Assert.Contains("\"refund\":1", sent.Last("bans"));
        Click("unban|1002");
        // The ban cost 2 and the unban gives back a refund of 1, which leaves points 1 lower.
        Assert.Equal(points - 1, run.Results.GetSurvivalPoint());
        Assert.False(LiveScreen.Book.IsBanned(1002));
        Assert.Contains("\"rows\":[]", sent.Last("bans"));
    }

    [Fact]
    public void The_shop_lists_prices_and_reasons_buys_at_the_listed_price_and_keeps_its_daily_limit()
    {
        using var shop = run.Set("Shop", "ShopEnabled", true);
        using var perDay = run.Set("Shop", "ShopPerDay", 1);
        run.World.EndDay();
        // The wait gives the shop listing time to be sent.
        Click("shop");
        run.Wait(0.5);
        var listing = sent.Last("shop");
        Assert.Contains("{\"id\":1021,\"name\":\"Stone Wall Recipe\"", listing);
        Assert.Contains("\"price\":4,", listing);
        Assert.Contains("\"price\":7,\"why\":\"For Trader only\"", listing);
        // This entry is blocked by nothing and can be bought early, at a price of 16.
        Assert.Contains("\"price\":16,\"why\":null,\"life\":-1,\"cat\":\"speed\",\"early\":true", listing);
        var points = run.Results.GetSurvivalPoint();
        Click("shopbuy|1021");
        Assert.Equal(points - 4, run.Results.GetSurvivalPoint());
        Assert.True(run.Planning.HasActivated(1021));
        // ShopPerDay of 1 is used up by the first buy, so this one is refused.
        Click("shopbuy|1041");
        Assert.Contains("No shop purchases left today", sent.Last("toast"));
        Assert.False(run.Planning.HasActivated(1041));
    }

    [Fact]
    public void Settings_are_listed_in_the_games_language_set_at_once_and_a_value_that_does_not_fit_is_refused()
    {
        run.World.EndDay();
        Click("settings");
        Assert.Contains("\"key\":\"Shop.ShopMarkup\"", sent.Last("settings"));
        // The game is in English here, so names and descriptions are English, and ShopMarkup is
        // sent with its range of 0 to 200.
        Assert.Contains("\"key\":\"Shop.ShopMarkup\",\"section\":\"Shop\",\"name\":\"ShopMarkup\",\"kind\":\"int\",\"value\":\"25\",\"min\":0,\"max\":200,\"options\":[],\"desc\":\"How much more", sent.Last("settings"));
        Assert.Contains("\"shown\":false", sent.Last("settings"));
        // The change is applied to the config at once, and the list is sent again with the new
        // value.
        Click("set|Rewards.OptionCount|5");
        Assert.Equal(5, run.Plugin.Config["Rewards", "OptionCount"].BoxedValue);
        Assert.Contains("\"key\":\"Rewards.OptionCount\",\"section\":\"Rewards\",\"name\":\"OptionCount\",\"kind\":\"int\",\"value\":\"5\"", sent.Last("settings"));
        Assert.Contains("could not change a setting", run.LogOf(() => Click("set|Rewards.OptionCount|many")));
        // Puts OptionCount back to 3, because the config is shared with later tests.
        Click("set|Rewards.OptionCount|3");
    }

    [Fact]
    public void Enabled_off_takes_the_pages_buttons_away()
    {
        // Turning Enabled off sends the page's off call. Disposing the undo turns it back on, and
        // after a day and 2.5 seconds the setup is sent again.
        using (run.Set("General", "Enabled", false))
            Assert.Contains("window.__slmorerewards && window.__slmorerewards.off()", sent.Scripts);
        run.World.EndDay();
        run.Wait(2.5);
        Assert.Contains("window.__slmorerewards.setup(", sent.Last("setup"));
    }
}
