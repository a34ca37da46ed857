/*
 * Holds the option set for the reward screen and the helpers that feed the in-game page.
 * SetupWatch decides, on each polling call, whether to send setup, wait, or check whether the run
 * is underway. ShopJson and ShopPrice build the shop payload and its prices. WarmUp calls each of
 * these paths once with scratch values and discards the results, so the work done on a first call
 * is already done before the first game frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

// The one input and the one way in.
public sealed record ScreenInput
{
    /// <summary>
    /// Only the option count (3) and the lock limit (1) have defaults; every other setting starts
    /// at zero or false unless an initializer sets it.
    /// </summary>
    public int OptionCount { get; init; } = RewardSettings.GameOptionCount;
    public int MaxLocked { get; init; } = ScreenSettings.GameMaxLocked;
    public bool NoRepeatOnRefresh { get; init; }
    public bool BanButton { get; init; }
    public int BanCost { get; init; }
    public bool BanWholeLine { get; init; }
    public int UnbanRefund { get; init; }
    public bool Labels { get; init; }
    public int CashOut { get; init; }
    public bool ShopEnabled { get; init; }
    public bool ShopHidesUnavailable { get; init; }
    public int ShopMarkup { get; init; }
    public int ShopIncrease { get; init; }
    public ShopReset ShopReset { get; init; }
    public int ShopPerDay { get; init; }
    public bool ShopLocked { get; init; }
}

// Loading setup is behind the screen. Ask once then; add is idempotent, so ignoring an
// answer only means asking again. We check whether the run is underway a beat after the
// setup was sent, so a cold day still gets setup before it stops being adjustable.
public sealed class SetupWatch
{
    public const float EagerSeconds = 1f;
    public const float RetrySeconds = 0.5f;
    public const float RunCheckSeconds = 1f;

    /// <summary>
    /// -1 means nothing has been sent yet, so the first Step with real versions always owes a send.
    /// </summary>
    private int _sentList = -1;
    private int _sentSettings = -1;
    private bool _isAsked;
    private int _asks;
    /// <summary>
    /// The versions and ask count that are currently owed; any change to this tuple restarts the
    /// eager window.
    /// </summary>
    private (int, int, int) _owed = (-1, -1, -1);
    private float _eagerUntil;
    private float _nextTryAt;
    private float _nextRunCheckAt;

    public void Ask() { _isAsked = true; _asks++; }

    /// <summary>
    /// Returns Skip while off or without state. While a send is owed, it returns TrySend on every
    /// call for EagerSeconds after a new owed tuple, then at most once per RetrySeconds. When
    /// nothing is owed, it returns CheckRun at most once per RunCheckSeconds.
    /// </summary>
    public SetupStep Step(float now, bool isOn, bool hasState, int listVersion, int settingsVersion)
    {
        if (!isOn || !hasState) return SetupStep.Skip;
        if (_isAsked || listVersion != _sentList || settingsVersion != _sentSettings)
        {
            // Example: Ask at now=0 with versions (1,1) makes _owed (1,1,1) and eager until 1, so
            // calls at 0.2 and 0.9 send. At 1.2 it sends and sets the next try to 1.7, so a call
            // at 1.5 skips.
            if ((listVersion, settingsVersion, _asks) != _owed)
            {
                _owed = (listVersion, settingsVersion, _asks);
                _eagerUntil = now + EagerSeconds;
            }
            if (now < _eagerUntil) return SetupStep.TrySend;
            if (now < _nextTryAt) return SetupStep.Skip;
            _nextTryAt = now + RetrySeconds;
            return SetupStep.TrySend;
        }
        if (now < _nextRunCheckAt) return SetupStep.Skip;
        _nextRunCheckAt = now + RunCheckSeconds;
        return SetupStep.CheckRun;
    }

    // Only mark it sent once the page accepted the message.
    public void Sent(int listVersion, int settingsVersion)
    {
        // If the versions recorded here are older than the ones later passed to Step, the next
        // Step still owes a send.
        _isAsked = false;
        _sentList = listVersion;
        _sentSettings = settingsVersion;
    }
}

// The shop rows for the page. It builds one object and puts rows in it as it goes, then
// wraps the language, your money, your buy rise and the day's count around them.
public sealed class ShopJson
{
    /// <summary>
    /// Rows accumulate comma-separated for the life of the instance, and Count tracks how many are
    /// in it.
    /// </summary>
    private readonly System.Text.StringBuilder _rows = new();

    public int Count { get; private set; }

    public void Add(ShopRow row)
    {
        if (Count > 0) _rows.Append(',');
        PageData.AppendRow(_rows, row);
        Count++;
    }

    /// <summary>
    /// A null leftToday is written as JSON null, meaning there is no daily limit. Other values use
    /// the invariant culture.
    /// </summary>
    public string Body(int points, int? leftToday, int rise, Language language) =>
        new System.Text.StringBuilder(_rows.Length + 96)
            .Append("{\"lang\":").Append(PageData.Text(PageData.LanguageCode(language)))
            .Append(",\"points\":").Append(points)
            .Append(",\"rise\":").Append(rise)
            .Append(",\"left\":").Append(leftToday is { } left ? left.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null")
            .Append(",\"rows\":[").Append(_rows).Append("]}")
            .ToString();

    /// <summary>
    /// The guarded expression does nothing, and does not throw, when the page has not defined its
    /// handler.
    /// </summary>
    public string Call(int points, int? leftToday, int rise, Language language) =>
        "window.__slmorerewards && window.__slmorerewards.shop(" + Body(points, leftToday, rise, language) + ")";
}

// What a card is marked up to in the shop. The game draws through its own cost (discount included), so we price off that.
public static class ShopPrice
{
    public static int Of(int cardCost, ScreenSettings settings, int buys, bool isEarly)
    {
        // Example: cost 10, markup 20, increase 5 and 2 buys give a rise of 30, so 10*130/100 =
        // 13, and 26 when isEarly. The ceiling turns 7.7 into 8. A negative cost counts as 0.
        int ceiled = (int)Math.Ceiling(Math.Max(0, cardCost) * (100 + Rise(settings, buys)) / 100.0);
        return isEarly ? ceiled * 2 : ceiled;
    }
    /// <summary>
    /// A negative buy count adds no increase.
    /// </summary>
    public static int Rise(ScreenSettings settings, int buys) => settings.ShopMarkup + settings.ShopIncrease * Math.Max(0, buys);
    /// <summary>
    /// A ratio of zero or below leaves the cost unchanged. Otherwise the cost is rounded half up:
    /// cost 10 at 0.25 gives 7.5+0.5 = 8.
    /// </summary>
    public static int CardCost(int cost, float discountRatio) => discountRatio <= 0f ? cost : Math.Max(0, (int)((1f - discountRatio) * cost + 0.5f));
    /// <summary>
    /// A per-day limit of zero or below means no limit (null). Otherwise the remaining count never
    /// drops below 0: a limit of 3 with 5 bought today gives 0.
    /// </summary>
    public static int? LeftToday(ScreenSettings settings, ShopTally tally) => settings.ShopPerDay <= 0 ? null : Math.Max(0, settings.ShopPerDay - tally.Today);
}

// Primes pure domain work for the first game frame before its menu objects exist.
public static class WarmUp
{
    public static void Run()
    {
        var settings = ScreenSettings.Game;
        var run = new RunBook(new ScratchCounters());
        run.SetLocks(LockBook.With(run.Locks(), new RewardLock(4, 1)));
        LockBook.Click(4, 0, run.Locks(), settings.MaxLocked);
        run.Ban(1, [2], 3);
        run.RecordShopBuy(1, settings.ShopReset);
        var bans = run.Bans([1, 2, 3]);
        var tally = run.Shop(1, settings.ShopReset);
        var ids = RewardLine.Of(1, new Dictionary<int, IReadOnlyList<int>> { [1] = [2], [2] = [] });
        run.Unban(1, ids);
        // Both languages run so that each language-dependent branch is exercised.
        foreach (var language in new[] { Language.English, Language.Chinese })
        {
            var why = Blocker.Why(new RewardFacts(true, false, false, false, false, [], ["b"], 0, true), 1, language, settings.ShopLocked) ?? Blocker.NoBuysLeft(language);
            var category = RewardKind.Category("Buff/Buff_Trap_Damage");
            var life = RewardKind.Life(RewardKind.Category(RewardKind.DefaultScript, "ItemSatietyStart"), 86400f);
            _ = RewardKind.IsTellingField("BuffSpeed");
            var cost = ShopPrice.CardCost(5, 0.1f);
            var shopJson = new ShopJson();
            shopJson.Add(new ShopRow(1, "a\"<", "b\n", "", cost, ShopPrice.Of(cost, settings, tally.Buys, true), why, life, category, true));
            _ = shopJson.Call(10, ShopPrice.LeftToday(settings, tally), ShopPrice.Rise(settings, tally.Buys), language);
            PageData.SetupCall(new PageSetup(language, settings, 1, run.Locks(), new Dictionary<int, RewardLife> { [1] = life }, .05f, 10));
            PageData.BansCall(bans.Select(ban => new BanRow(ban.Head, ["a"], BanRefund.Of(ban, 2, 50))).ToList(), 50, language);
            PageData.SettingsCall([new SettingRow("A.B", "A", "B", SettingKind.Choice, "x", 0, 1, ["x"], "d", false, true)], language);
            PageData.ToastCall(Blocker.Say(language, "a", "b"));
        }
        // Covers a reply with a newline and one without.
        _ = PageReply.Read("a note\nneeds setup");
        _ = PageReply.Read("missing");
        _ = PageCommands.Read("slmod|morerewards|pin|1|0");
        _ = PageCommands.Read("slmod|morerewards|shopbuy|1");
        var setup = new SetupWatch();
        setup.Ask();
        _ = setup.Step(0f, true, true, 1, 1);
        setup.Sent(1, 1);
        var job = new ExiledToolkit.Kit.SlicedJob([true, true]);
        job.Advance(static () => false);
        var budget = new FrameBudget();
        var text = new KeyedBuild<TableKey, string>(static _ => new ScratchBuild());
        budget.Start(0f);
        text.Advance(new TableKey(1, 2, 0), budget.IsSpent);
        _ = text.Get(new TableKey(1, 2, 0));
        _ = text.Ready(new TableKey(1, 3, 0));
    }

    /// <summary>
    /// In-memory counters; a key that was never set reads as 0.
    /// </summary>
    private sealed class ScratchCounters : ICounters
    {
        private readonly Dictionary<string, int> _values = new();

        public int Get(string key) => _values.TryGetValue(key, out var value) ? value : 0;

        public void Set(string key, int value) => _values[key] = value;
    }

    private sealed class ScratchBuild : ISlicedBuild<string>
    {
        public string Result { get; private set; } = "";

        /// <summary>
        /// Result becomes "built" only after the caller advances past the single yielded step.
        /// </summary>
        public IEnumerable<bool> Steps()
        {
            yield return true;
            Result = "built";
        }
    }
}
