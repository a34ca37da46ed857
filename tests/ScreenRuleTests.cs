/*
 * Tests the screen's rules without the game. It covers reading page commands and replies, escaping
 * data for a script, deciding what a lock click does, and the run book of locks, bans and shop
 * buys kept in counters. It also covers shop prices, why a reward is blocked, when the setup is
 * sent, and a settings board built from BepInEx config entries. Each test calls these types
 * directly with fixed inputs.
 */
using BepInEx.Configuration;
using MoreRewards.Adapters;
using MoreRewards.Core;
using Xunit;

namespace MoreRewards.Tests;

public sealed class ScreenRuleTests
{
    /// <summary>
    /// Keeps counters in memory; a key never set reads as 0.
    /// </summary>
    private sealed class Counters : ICounters
    {
        private readonly Dictionary<string, int> _values = new();
        public int Get(string key) => _values.GetValueOrDefault(key);
        public void Set(string key, int value) => _values[key] = value;
    }

    [Fact]
    public void Page_commands_need_the_prefix_a_known_verb_and_well_formed_arguments_and_replies_split_into_notes()
    {
        // A pin carries a reward id and a slot, while a set carries a key and a value as text with
        // both ids 0.
        Assert.Equal(new PageCommand(PageVerb.Pin, 12, 3), PageCommands.Read("slmod|morerewards|pin|12|3"));
        Assert.Equal(new PageCommand(PageVerb.Set, 0, 0, "Cards.BanCost", "4"), PageCommands.Read("slmod|morerewards|set|Cards.BanCost|4"));
        // A different mod name, a negative slot, a shopbuy id of 0, a key that starts with a dot
        // and an unknown verb are each refused with null.
        Assert.Null(PageCommands.Read("slmod|other|pin|12|3"));
        Assert.Null(PageCommands.Read("slmod|morerewards|pin|12|-1"));
        Assert.Null(PageCommands.Read("slmod|morerewards|shopbuy|0"));
        Assert.Null(PageCommands.Read("slmod|morerewards|set|.x|4"));
        Assert.Null(PageCommands.Read("slmod|morerewards|focus|2"));
        // "missing" means the page has no script, and "ok" is quiet. In any other reply each line
        // is trimmed, "needs setup" sets a flag, and the remaining lines become notes.
        Assert.True(PageReply.Read("missing").NeedsScript);
        Assert.Equal(PageTurn.Quiet, PageReply.Read("ok"));
        var turn = PageReply.Read(" a note \nneeds setup\n");
        Assert.Equal((false, true, "a note"), (turn.NeedsScript, turn.NeedsSetup, turn.Notes.Single()));
    }

    [Fact]
    public void Page_data_escapes_text_for_a_script_and_leaves_permanent_lives_out()
    {
        Assert.Equal("\"a\\\"b\\\\\\n\\u003c/script>\\u2028\"", PageData.Text("a\"b\\\n</script>\u2028"));
        // Chinese becomes "zh", and the extra locks are sent as their ids only. In the life map,
        // permanent reward 1 is left out, one-time becomes 0 and timed keeps its 86400 seconds.
        var setup = PageData.Setup(new PageSetup(Language.Chinese, ScreenSettings.Game, 4, [new RewardLock(7, 1)],
            new Dictionary<int, RewardLife> { [1] = RewardLife.Permanent, [2] = RewardLife.OneTime, [3] = RewardLife.Timed(86400) }, 0.125f, 30));
        Assert.Contains("\"lang\":\"zh\",", setup);
        Assert.Contains("\"gamePin\":4,\"extras\":[7],", setup);
        Assert.Contains("\"rate\":0.125,\"cap\":30,\"life\":{\"2\":0,\"3\":86400}}", setup);
    }

    [Fact]
    public void A_lock_click_unpins_pins_adds_removes_or_is_full()
    {
        RewardLock[] extras = [new(5, 1)];
        // The arguments are the clicked id, the game's pin, the extra locks and the most locks
        // allowed; a game pin of 0 means none is set.
        Assert.Equal(LockMove.UnpinGame, LockBook.Click(4, 4, extras, 3));
        Assert.Equal(LockMove.RemoveExtra, LockBook.Click(5, 4, extras, 3));
        Assert.Equal(LockMove.PinGame, LockBook.Click(6, 0, extras, 3));
        // The game pin plus one extra is 2 locks, under 3, so another extra is added; with a limit
        // of 2 the same click is Full.
        Assert.Equal(LockMove.AddExtra, LockBook.Click(6, 4, extras, 3));
        Assert.Equal(LockMove.Full, LockBook.Click(6, 4, extras, 2));
        // With replaces the lock that has the same id.
        Assert.Equal([new RewardLock(5, 2)], LockBook.With(extras, new RewardLock(5, 2)));
    }

    [Fact]
    public void The_run_book_keeps_locks_bans_with_what_they_cost_and_lifts_a_ban_by_its_head()
    {
        var book = new RunBook(new Counters());
        book.SetLocks([new RewardLock(3, 0), new RewardLock(9, 2)]);
        Assert.Equal([new RewardLock(3, 0), new RewardLock(9, 2)], book.Locks());
        var gone = book.Ban(10, [11, 12], 4);
        Assert.Equal([10, 11, 12], gone.Order());
        Assert.True(book.IsBanned(12));
        var ban = book.Bans([10, 11, 12, 13]).Single();
        Assert.Equal((10, 4), (ban.Head, ban.Paid));
        // The refund of a 4-point ban is 2 for these inputs, and a negative paid amount gives 0.
        Assert.Equal(2, BanRefund.Of(ban, 9, 50));
        Assert.Equal(0, BanRefund.Of(ban with { Paid = -3 }, 9, 50));
        // Only the head lifts a ban; lifting it by 10 frees the whole line, 11 included.
        Assert.Null(book.Unban(11, [10, 11, 12]));
        Assert.NotNull(book.Unban(10, [10, 11, 12]));
        Assert.False(book.IsBanned(11));
        book.RecordShopBuy(1, ShopReset.Day);
        // A buy recorded under 1 counts there with a daily reset, but under 2 it counts only when
        // the reset is Never.
        Assert.Equal((1, 1), (book.Shop(1, ShopReset.Day).Buys, book.Shop(1, ShopReset.Day).Today));
        Assert.Equal(0, book.Shop(2, ShopReset.Day).Buys);
        Assert.Equal(1, book.Shop(2, ShopReset.Never).Buys);
    }

    [Fact]
    public void Shop_prices_rise_with_each_buy_round_up_and_double_when_bought_early()
    {
        var settings = ScreenSettings.From(new ScreenInput { ShopMarkup = 25, ShopIncrease = 15, ShopPerDay = 2, OptionCount = 3, MaxLocked = 1 });
        // A 25% markup makes 4 cost 5. One earlier buy lifts the price past 5 and it rounds up to
        // 6, and buying early doubles 5 to 10.
        Assert.Equal(5, ShopPrice.Of(4, settings, 0, false));
        Assert.Equal(6, ShopPrice.Of(4, settings, 1, false));
        Assert.Equal(10, ShopPrice.Of(4, settings, 0, true));
        // 10 less 25% is 7.5, which rounds up to 8.
        Assert.Equal(8, ShopPrice.CardCost(10, 0.25f));
        // A tally of 5 today against a limit of 2 leaves 0, and a limit of 0 gives null instead of
        // a count.
        Assert.Equal(0, ShopPrice.LeftToday(settings, new ShopTally(3, 5)));
        Assert.Null(ShopPrice.LeftToday(ScreenSettings.From(new ScreenInput { ShopPerDay = 0, OptionCount = 3, MaxLocked = 1 }), new ShopTally(3, 5)));
    }

    [Fact]
    public void The_first_reason_blocks_and_missing_needs_pass_when_buying_early()
    {
        var facts = new RewardFacts(true, false, false, false, false, [], ["Boots"], 3, true);
        // On day 1 the "from day 3" reason comes first; on day 3 the missing need is reported
        // next, and allowsEarly lets it pass.
        Assert.Equal("From day 3", Blocker.Why(facts, 1, Language.English));
        Assert.Equal("Needs Boots first", Blocker.Why(facts, 3, Language.English));
        Assert.Null(Blocker.Why(facts, 3, Language.English, allowsEarly: true));
        Assert.Equal("已拥有", Blocker.Why(facts with { IsOwned = true, IsBanned = false }, 3, Language.Chinese));
        // When a reward is both owned and banned, the ban is the reason shown.
        Assert.Equal("Banned this run", Blocker.Why(facts with { IsOwned = true, IsBanned = true }, 3, Language.English));
        Assert.Equal("Not available yet", Blocker.Why(facts with { MissingNeeds = [], IsValid = false }, 3, Language.English));
    }

    [Fact]
    public void The_setup_is_sent_eagerly_after_a_change_then_retried_and_the_run_is_checked_when_nothing_is_owed()
    {
        var watch = new SetupWatch();
        // With the second flag false nothing is sent. Once it is true, sends are tried at 0, 0.9
        // and 1.1 but not at 1.2.
        Assert.Equal(SetupStep.Skip, watch.Step(0f, false, true, 1, 1));
        Assert.Equal(SetupStep.TrySend, watch.Step(0f, true, true, 1, 1));
        Assert.Equal(SetupStep.TrySend, watch.Step(0.9f, true, true, 1, 1));
        Assert.Equal(SetupStep.TrySend, watch.Step(1.1f, true, true, 1, 1));
        Assert.Equal(SetupStep.Skip, watch.Step(1.2f, true, true, 1, 1));
        watch.Sent(1, 1);
        // After Sent records 1 and 1, a later step checks the run instead. A first number of 2,
        // which differs from what was sent, makes it try to send again at once.
        Assert.Equal(SetupStep.CheckRun, watch.Step(2f, true, true, 1, 1));
        Assert.Equal(SetupStep.Skip, watch.Step(2.5f, true, true, 1, 1));
        Assert.Equal(SetupStep.TrySend, watch.Step(2.5f, true, true, 2, 1));
    }

    [Fact]
    public void The_settings_board_hides_rows_whose_switch_is_off_and_refuses_text_that_does_not_parse()
    {
        var file = new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "board.cfg"), false);
        var enabled = file.Bind("Shop", "ShopEnabled", false, new ConfigDescription("On\n开"));
        // The ShowWhen tag ties this row's visibility to ShopEnabled, the Restart tag marks it as
        // needing a restart, and the second line of the description is the Chinese text.
        var reset = file.Bind("Shop", "ShopReset", ShopReset.Day, new ConfigDescription("When\n何时", null, "ModManager.ShowWhen=Shop.ShopEnabled", "ModManager.Restart"));
        var board = new SettingsBoard([enabled, reset]);
        var row = board.Rows(Language.Chinese)[1];
        Assert.Equal((SettingKind.Choice, "何时", false, true), (row.Kind, row.Desc, row.IsShown, row.IsRestart));
        Assert.Equal(Enum.GetNames<ShopReset>(), row.Options);
        // Set returns null on success. An enum name that does not exist, "yes" for a bool and an
        // unknown key each return a message.
        Assert.Null(board.Set("Shop.ShopReset", "Week"));
        Assert.Equal(ShopReset.Week, reset.Value);
        Assert.NotNull(board.Set("Shop.ShopReset", "Month"));
        Assert.NotNull(board.Set("Shop.ShopEnabled", "yes"));
        Assert.NotNull(board.Set("Shop.Nothing", "1"));
        Assert.Null(board.Set("Shop.ShopEnabled", "true"));
        // Once ShopEnabled is true, the reset row is shown.
        Assert.True(board.Rows(Language.English)[1].IsShown);
    }
}
