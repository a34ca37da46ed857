/*
 * Answers requests from the in-game rewards page on the game's thread. Tick drains the page's
 * inbox each frame and runs every command through Do, which reads the live run through RunGame,
 * LiveScreen and ListPatch and replies with page calls or toasts. A shop listing is built across
 * frames in _shop under the frame budget. Separately, _watch decides when the setup panel must be
 * sent again. When the screen is off, Idle throws away pending requests, gives the keyboard back
 * and drops any half-built shop.
 */
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using ExiledToolkit.Web;
using GameCore.HotUpdate.ReduxUI;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// <summary>
/// Does what the rewards screen asks for, reading the game on the game's thread.
///
/// The rewards screen asks through its inbox. Its questions are answered in the updater,
/// which is the game's thread. When the screen is off this does nothing but drain the inbox.
/// </summary>
internal sealed class RewardActions
{
    private readonly RewardPage _page;
    private readonly RewardCatalog _catalog;
    private readonly Func<InterestTerms> _interest;
    private readonly SettingsBoard _settings;
    private readonly FrameBudget _budget;
    private readonly Action<string> _log;
    /// <summary>
    /// Tracks which list and screen versions the setup panel was last sent for, so Tick only
    /// resends it after the list or screen changes or AskSetup is called.
    /// </summary>
    private readonly SetupWatch _watch = new();

    /// <summary>
    /// The shop listing being built a slice per frame, or none.
    /// </summary>
    private ShopOrder? _shop;

    private readonly WebKeyboard _keyboard = new();
    /// <summary>
    /// Only page messages starting with this prefix reach the inbox; PageCommands.Read turns each
    /// one into a command or skips it.
    /// </summary>
    private readonly PageMailbox _inbox = PageInbox.Listen(PageCommands.Prefix);
    /// <summary>
    /// Cached after the first IsScreenOpen call so the Il2Cpp type lookup is done once for all
    /// instances.
    /// </summary>
    private static Il2CppSystem.Type? _screenType;

    public RewardActions(
        RewardPage page,
        RewardCatalog catalog,
        Func<InterestTerms> interest,
        SettingsBoard settings,
        FrameBudget budget,
        Action<string> log)
    {
        _page = page;
        _catalog = catalog;
        _interest = interest;
        _settings = settings;
        _budget = budget;
        _log = log;
    }

    /// <summary>
    /// Sends the rewards screen its own panel again, when the game rebuilds the list.
    /// </summary>
    public void AskSetup() => _watch.Ask();

    /// <summary>
    /// Answers the rewards screen's questions and moves the shop and the setup along, once a frame.
    /// </summary>
    public void Tick(float now)
    {
        // The screen is checked before the inbox is read, so requests left over from a closed
        // screen are dropped unanswered.
        if (!LiveScreen.IsOn) { Idle(); return; }

        while (_inbox.TryTake(out var body))
            if (PageCommands.Read(body) is { } command)
            {
                Do(command);
                // A command can end the screen; the loop stops there, and the check below then
                // drains whatever is still queued.
                if (!LiveScreen.IsOn) break;
            }

        if (!LiveScreen.IsOn) { Idle(); return; }

        // A text field may have claimed the keyboard through a Focus command; if the screen closed
        // without a matching release, the keyboard is handed back here.
        if (_keyboard.IsClaimed && !IsScreenOpen()) _keyboard.Release();

        if (_shop is not null) AdvanceShop(now);

        // The watch gets the current clock, screen and list state, and their versions, and answers
        // with at most one step to run this frame.
        switch (_watch.Step(now, LiveScreen.IsOn, ListPatch.State is not null, ListPatch.Version, LiveScreen.Version))
        {
            case SetupStep.CheckRun: ForgetOutsideRun(); break;
            case SetupStep.TrySend: TrySendSetup(); break;
        }
    }

    /// <summary>
    /// Does nothing while the rewards screen is off.
    ///
    /// Drains the inbox rather than answering it, releases the keyboard and drops
    /// the shop being built.
    /// </summary>
    private void Idle()
    {
        // Messages are taken and discarded so they are not answered later against a different
        // screen.
        while (_inbox.TryTake(out _)) { }
        if (_keyboard.IsClaimed) _keyboard.Release();
        _shop = null;
    }

    /// <summary>
    /// Forgets the plan list the moment there is no run under it.
    /// </summary>
    private static bool ForgetOutsideRun()
    {
        // The return value only matters to TrySendSetup; the CheckRun step calls this just for the
        // side effect.
        if (RunGame.Results() != null) return true;

        ListPatch.Forget();
        return false;
    }

    /// <summary>
    /// Sends the rewards screen's panel once there is a list to point at.
    /// </summary>
    private void TrySendSetup()
    {
        // The run check comes first so a list left over from a finished run is forgotten before
        // anything is sent.
        if (!ForgetOutsideRun() || !IsScreenOpen()) return;
        if (ListPatch.State is not { } state) return;

        PerkWatch.Refresh();
        // The versions are recorded before sending, so the watch counts this list and screen as
        // handled.
        _watch.Sent(ListPatch.Version, LiveScreen.Version);
        SendSetup(state);
    }

    private void Do(PageCommand command)
    {
        // Each command fails on its own: an exception is logged and the next command in the inbox
        // is still handled.
        try
        {
            switch (command.Verb)
            {
                case PageVerb.Pin: Pin(command.Id, command.Slot); break;
                case PageVerb.Ban: Ban(command.Id, command.Slot); break;
                case PageVerb.Shop: SendShop(); break;
                case PageVerb.ShopBuy: ShopBuy(command.Id); break;
                case PageVerb.CashOut: CashOut(); break;
                case PageVerb.Bans: SendBans(); break;
                case PageVerb.Unban: Unban(command.Id); break;
                case PageVerb.Settings: SendSettings(); break;
                case PageVerb.Set: Set(command.Key ?? "", command.Value ?? ""); break;
                case PageVerb.Focus:
                    // Focus with Id 1 claims the keyboard; any other Id releases it.
                    if (command.Id == 1) _keyboard.Claim(); else _keyboard.Release();
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(command), command.Verb, null);
            }
        }
        catch (Exception failure)
        {
            _log($"the rewards screen's {command.Verb} for reward {command.Id} failed, nothing more was done: {failure}");
        }
    }

    private void SendSetup(GameCore.HotUpdate.ReduxUI.State_Web_RogueSelect state)
    {
        // Rate and cap come from the interest terms read now, so a settings change shows on the
        // next setup send.
        var terms = _interest();
        var offer = OfferPatch.FromGame(state.CachedSurvivalPlanIds);

        _page.Send(PageData.SetupCall(new PageSetup(
            CurrentLanguage(), LiveScreen.Settings, state.PinnedPlanId,
            LiveScreen.Book.Locks(), _catalog.Lives(offer), terms.Rate, terms.Cap)));
    }

    /// <summary>
    /// A press on a choice's lock: the game's own pin, an extra lock kept by the mod,
    /// or a notice that all locks are taken.
    /// </summary>
    private void Pin(int id, int slot)
    {
        // Both the run and the slot are checked against the live list, so a press on a stale page
        // does nothing.
        var results = RunGame.Results();
        if (results is null || !IsShown(id, slot)) return;

        var book = LiveScreen.Book;
        var locks = book.Locks();
        var cap = LiveScreen.Settings.MaxLocked;

        // LockBook.Click picks one move from the pressed id, the game's pinned id, the extra locks
        // and the cap, and every case below handles exactly one of those moves.
        switch (LockBook.Click(id, results._pinnedPlanId, locks, cap))
        {
            case LockMove.UnpinGame:
            case LockMove.PinGame:
                results.OnPinSurvivalPlan(id, slot);
                break;
            case LockMove.AddExtra:
                // Extra locks are kept only in the book. The page is then told the game's pinned
                // id, which has not changed.
                book.SetLocks(LockBook.With(locks, new RewardLock(id, slot)));
                Ac_RogueSelect_WebPinChanged.SendAction(results._pinnedPlanId);
                break;
            case LockMove.RemoveExtra:
                book.SetLocks(LockBook.Without(locks, id));
                Ac_RogueSelect_WebPinChanged.SendAction(results._pinnedPlanId);
                break;
            case LockMove.Full:
                Toast(Say($"All {cap} locks are in use", $"{cap} 个锁定已全部使用"));
                break;
            default: throw new ArgumentOutOfRangeException(nameof(id), id, "unknown lock move");
        }
    }

    /// <summary>
    /// Bans a shown choice, or its whole line when that is set, and deals new choices
    /// into the slots it emptied.
    /// </summary>
    private void Ban(int id, int slot)
    {
        // Perks are refreshed first so free bans and settings reflect the run as it is now.
        PerkWatch.Refresh();

        var settings = LiveScreen.Settings;
        if (!settings.BanButton || !IsShown(id, slot)) return;
        if (RunGame.Results() is not { } results || RunGame.Planning() is not { } planning
            || ListPatch.State is not { } state) return;
        // A choice that is already banned is ignored, so a double press never charges twice.
        if (LiveScreen.Book.IsBanned(id)) return;

        // A free ban costs nothing. Otherwise the ban cost is spent up front, and the ban stops
        // with a notice when the points are short.
        var price = LiveScreen.FreeBansLeft > 0 ? 0 : settings.BanCost;
        if (price > 0 && !results.TrySpendSurvivalPoint(price))
        {
            Toast(Say($"Banning costs {price} survival points", $"禁用需要 {price} 生存点"));
            return;
        }

        IReadOnlyCollection<int> down = settings.BanWholeLine ? _catalog.LineOf(id) : Array.Empty<int>();
        // The book records the ban with its price and returns every id it removed: the pressed one
        // plus, when whole-line banning is on, the rest of its line.
        var gone = LiveScreen.Book.Ban(id, down, price);
        // FreeBansLeft is read again here. It is still positive exactly when the ban above was
        // priced at zero, so that free ban is used up now.
        var used = LiveScreen.FreeBansLeft > 0;
        if (used) LiveScreen.UseFreeBan();
        // Locks and the pin on removed choices are dropped before new choices are dealt, so no
        // lock points at a slot that is being refilled.
        Release(results, gone);

        Toast(Say("Banned: ", "已禁用：") + Names(gone) + (used ? FreeBansText(LiveScreen.FreeBansLeft) : ""));
        SwapOut(results, planning, state, RunGame.Day(), gone);
    }

    private static string FreeBansText(int left) => Say($" (free ban, {left} left)", $"（免费禁用，剩余 {left} 次）");

    /// <summary>
    /// Shows a notice on the rewards screen in the player's language.
    /// </summary>
    public void Tell(string english, string chinese) => Toast(Say(english, chinese));

    private void SendBans()
    {
        var settings = LiveScreen.Settings;
        // Each ban group lists its head, its members' names and the refund that unbanning it would
        // give under the current cost and refund settings.
        var bans = Bans().Select(ban => new BanRow(ban.Head, ban.Members.Select(_catalog.NameOf).ToList(),
            BanRefund.Of(ban, settings.BanCost, settings.UnbanRefund))).ToList();
        _page.Send(PageData.BansCall(bans, settings.UnbanRefund, CurrentLanguage()));
    }

    private void Unban(int head)
    {
        if (RunGame.Results() is not { } results) return;

        var settings = LiveScreen.Settings;
        // Unban returns the removed group, or null when there is nothing to lift. The list is sent
        // again either way so the page matches the book.
        if (LiveScreen.Book.Unban(head, _catalog.PlanIds()) is { } ban)
        {
            var refund = BanRefund.Of(ban, settings.BanCost, settings.UnbanRefund);
            Refund(results, refund);
            _log($"unbanned {string.Join(", ", ban.Members)}, refunded {refund} survival points");
            Toast(Say("Ban removed: ", "已解除禁用：") + Names(ban.Members)
                + (refund > 0 ? Say($" (+{refund} survival points)", $"（+{refund} 生存点）") : ""));
        }
        SendBans();
    }

    private IReadOnlyList<BanGroup> Bans() => LiveScreen.Book.Bans(_catalog.PlanIds());

    private void SendSettings() => _page.Send(PageData.SettingsCall(_settings.Rows(CurrentLanguage()), CurrentLanguage()));

    private void Set(string key, string value)
    {
        // Set returns a problem text or null. The settings page is sent again in both cases, so it
        // always shows the values that are actually stored.
        var problem = _settings.Set(key, value);
        if (problem is not null) _log($"the rewards screen's settings could not change a setting: {problem}");
        else _log($"the rewards screen set {key} to {value}");
        SendSettings();
    }

    /// <summary>
    /// Names are joined with the language's list separator, a comma or the Chinese enumeration
    /// comma.
    /// </summary>
    private string Names(IEnumerable<int> ids) => string.Join(Say(", ", "、"), ids.Select(_catalog.NameOf));

    /// <summary>
    /// Hands survival points back, undoing what spending them counted.
    /// </summary>
    private static void Refund(GameCore.HotUpdate.Battle.Logic.SurvivalResultsManager results, int points)
    {
        // Zero or negative refunds change nothing, so free bans and zero extra charges can pass
        // through here.
        if (points <= 0) return;

        // Spending also counted the points into the battle's tally of spent points,
        // so that is taken back as well.
        var data = GameSingleton.Existing<GameCore.HotUpdate.Battle.Logic.BattleLogicWorld>()?._DataCollectionManager;
        // PointRefund.Undo works on the total as it will be after the refund, paired with the
        // battle's spent tally, or 0 when there is no battle data.
        var remade = PointRefund.Undo(new RunPoints(results.TotalPoints + points, data?.totalCostSurvivalPoint ?? 0), points);

        // The total is set to the remade total minus the refunded points before AddSurvivalPoint
        // adds them. The spent tally is written back only when battle data exists.
        results.TotalPoints = remade.Total - points;
        results.AddSurvivalPoint(points);
        if (data != null) data.totalCostSurvivalPoint = remade.Spent;
    }

    /// <summary>
    /// Drops the locks and the game's pin on what the ban removed.
    /// </summary>
    private static void Release(GameCore.HotUpdate.Battle.Logic.SurvivalResultsManager results,
        IReadOnlyCollection<int> gone)
    {
        var book = LiveScreen.Book;
        var locks = book.Locks();
        // The locks are rewritten only when one of them holds a removed id.
        if (locks.Any(held => gone.Contains(held.Id)))
            book.SetLocks(locks.Where(held => !gone.Contains(held.Id)).ToList());

        // A removed pinned choice is unpinned by pinning its own id again with slot 0.
        if (gone.Contains(results._pinnedPlanId)) results.OnPinSurvivalPlan(results._pinnedPlanId, 0);
    }

    /// <summary>
    /// Deals new choices into the slots the ban emptied, leaving bought ones alone,
    /// and shows the new offer.
    /// </summary>
    private static void SwapOut(
        GameCore.HotUpdate.Battle.Logic.SurvivalResultsManager results,
        GameCore.HotUpdate.Battle.Logic.SurvivalPlanningComponent planning,
        GameCore.HotUpdate.ReduxUI.State_Web_RogueSelect state, int day, IReadOnlyCollection<int> gone)
    {
        // The offer is a fresh copy from the game. Each Replace returns a new list, which is sent
        // at the end as the whole new offer.
        IReadOnlyList<int> offer = OfferPatch.FromGame(state.CachedSurvivalPlanIds);
        var groups = OfferPatch.DayGroups(day);
        var cooldown = results.GetPlanCooldownIds()?.Cast<Il2CppSystem.Collections.Generic.ICollection<int>>();
        // Each draw asks the game for one id from a group for this day, handing it the offer as it
        // stands and the cooldown ids; OfferPatch.First takes the first result.
        RewardDraw draw = (group, offered) => OfferPatch.First(
            planning.GetRandomIdsFromGroup(group, 1, day, OfferPatch.ToGame(offered), cooldown));
        var ask = OfferPatch.Ask(planning, day, results._pinnedPlanId, results._pinnedPlanSlot);

        // Slots are walked from last to first. A slot is redrawn only when its choice was removed
        // and has not been bought, so bought choices keep their place.
        for (var slot = offer.Count - 1; slot >= 0; slot--)
            if (gone.Contains(offer[slot]) && !state.BuyedTalentIds.Contains(offer[slot]))
                offer = OfferPlan.Replace(offer, slot, ask, groups, draw);

        Ac_RogueSelect_WebRefreshSuccess.SendAction(OfferPatch.ToGame(offer));
    }

    /// <summary>
    /// Starts building the shop listing, which is sent once its reads are done.
    /// </summary>
    private void SendShop()
    {
        // Any listing still being built is dropped first, so a new press starts over and a refused
        // one leaves no job behind.
        _shop = null;
        if (!LiveScreen.Settings.ShopEnabled || RunGame.Results() is null || RunGame.Planning() is not { } planning) return;

        var settings = LiveScreen.Settings;
        var book = LiveScreen.Book;
        var day = RunGame.Day();
        var language = CurrentLanguage();
        var tally = book.Shop(day, settings.ShopReset);

        var json = new ShopJson();
        // The catalog yields the listing's steps as a sliced job that fills json. The settings,
        // the buy tally and the language are fixed now, so the listing stays consistent across
        // frames.
        _shop = new ShopOrder(new SlicedJob(_catalog.ShopSteps(planning, day, settings, book, language, json)),
            json, settings, tally, language);
    }

    private void AdvanceShop(float now)
    {
        var (job, json, settings, tally, language) = _shop!;
        // A listing whose run has ended is dropped without being sent.
        if (RunGame.Results() is not { } results) { _shop = null; return; }

        _budget.Start(now);
        // Advance runs steps until the frame budget is spent and returns true only when the job is
        // done; until then the order waits for the next Tick.
        try { if (!job.Advance(_budget.IsSpent)) return; }
        catch (Exception failure) { _shop = null; _log($"the rewards screen's {PageVerb.Shop} failed, nothing more was done: {failure}"); return; }

        _shop = null;
        // The reply carries the current points, the buys left today and the price rise, all priced
        // from the tally taken when building began.
        _page.Send(json.Call(results.GetSurvivalPoint(), ShopPrice.LeftToday(settings, tally),
            ShopPrice.Rise(settings, tally.Buys), language));
    }

    /// <summary>
    /// Buys a reward from the shop, refused with a notice when the shop says no,
    /// when no buys are left today or when the survival points fall short.
    /// </summary>
    private void ShopBuy(int id)
    {
        var settings = LiveScreen.Settings;
        if (!settings.ShopEnabled || RunGame.Results() is not { } results || RunGame.Planning() is not { } planning) return;

        var book = LiveScreen.Book;
        var day = RunGame.Day();
        var language = CurrentLanguage();
        // ShopCheck returns null to stop silently, or a result whose Block text refuses the buy
        // with a notice.
        if (_catalog.ShopCheck(id, planning, day, settings, book, language) is not { } asked) return;
        if (asked.Block is not null) { Toast(asked.Block); return; }

        var tally = book.Shop(day, settings.ShopReset);
        if (ShopPrice.LeftToday(settings, tally) is 0) { Toast(Blocker.NoBuysLeft(language)); return; }

        // The price is the base plus a rise from today's buy count. For example, a base of 10
        // priced at 15 leaves an extra 5.
        var due = ShopPrice.Of(asked.Base, settings, tally.Buys, asked.Wider);
        var extra = due - asked.Base;
        // First the points must cover the full price. Then, only when there is an extra, the extra
        // is spent here; the base is left to the game's own buy below.
        if (results.GetSurvivalPoint() < due || extra > 0 && !results.TrySpendSurvivalPoint(extra))
        {
            Toast(Say($"Not enough survival points ({due} needed)", $"生存点不足（需要 {due}）"));
            return;
        }

        var before = results.GetSurvivalPoint();
        results.OnBuySurvivalPlan(id);
        // A buy counts when it took points, or when a free one took effect;
        // otherwise the extra charge is handed back.
        if (results.GetSurvivalPoint() < before || asked.Base == 0 && planning.HasActivated(id))
        {
            book.RecordShopBuy(day, settings.ShopReset);
            _log($"shop: bought reward {id} for {due} survival points");
        }
        else Refund(results, extra);

        // The listing is rebuilt so the page shows the new points, buys left and prices.
        SendShop();
    }

    /// <summary>
    /// Pays all the survival points on hand out as gold, at the rate set in the settings.
    /// </summary>
    private void CashOut()
    {
        // The cash-out setting is the gold paid per point; 0 or less turns cash-out off.
        var level = LiveScreen.Settings.CashOut;
        if (level <= 0) return;
        if (RunGame.Results() is not { } results || RunGame.Role() is not { } role) return;

        var points = results.GetSurvivalPoint();
        // All points are spent before any gold is given, so a failed spend pays nothing. For
        // example, 12 points at level 3 give 36 gold.
        if (points <= 0 || !results.TrySpendSurvivalPoint(points)) return;

        role.AddGold(points * level);
        _log($"cashed out {points} survival points for {points * level} cash");
    }

    private static bool IsScreenOpen()
    {
        var system = GameSingleton.Existing<ReduxUISystem>();
        return system?.IsUIActive(_screenType ??= Il2CppInterop.Runtime.Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_RogueSelect>()) == true;
    }

    /// <summary>
    /// Whether the choice is the one at that slot, read at the moment rather than
    /// trusted from the page.
    /// </summary>
    private static bool IsShown(int id, int slot)
    {
        // The id must sit at exactly that slot of the current list. An out-of-range slot or a
        // missing list answers false.
        var adds = ListPatch.State?.CachedSurvivalPlanIds;
        return adds is not null && slot >= 0 && slot < adds.Count && adds[slot] == id;
    }

    private void Toast(string text) => _page.Send(PageData.ToastCall(text));
    private static Language CurrentLanguage() => GameLanguage.IsChinese() ? Language.Chinese : Language.English;
    private static string Say(string english, string chinese) => Blocker.Say(CurrentLanguage(), english, chinese);

    /// <summary>
    /// What is still to do on the current screen's shop, carried to the next frame while its job runs.
    /// </summary>
    /// <param name="Job">The reads being done a frame's worth at a time.</param>
    /// <param name="Json">The listing being built.</param>
    /// <param name="Settings">The settings the listing was laid out under.</param>
    /// <param name="Tally">The screen's buys, used to price the listing.</param>
    /// <param name="Language">The language it is drawn in.</param>
    private sealed record ShopOrder(
        SlicedJob Job, ShopJson Json, ScreenSettings Settings, ShopTally Tally, Language Language);
}
