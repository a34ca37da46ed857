using System;
using System.Collections.Generic;
using System.Linq;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using GameKey = GameCore.HotUpdate.GameKey;
using Il2CppCollections = Il2CppSystem.Collections.Generic;
using MoreRewards.Core;

namespace MoreRewards.Adapters
{
    // The rewards the game offers at the end of a day and on a refresh, reshaped by the
    // mod's offer plan: the screen's card count, the held locks, the bans and the
    // always-offered rewards. Extra cards are drawn one at a time from the game's own
    // groups for the day.
    internal static class OfferPatch
    {
        private static Action<string> _log = _ => { };
        private static PatchKit _hooks;
        private static IReadOnlyList<int> _alwaysOffered = Array.Empty<int>();
        private static readonly Type[] DayParameters =
        {
            typeof(int), typeof(Il2CppCollections.ICollection<int>), typeof(int), typeof(int),
        };
        private static readonly Type[] RefreshParameters =
        {
            typeof(int), typeof(Il2CppCollections.List<int>), typeof(Il2CppCollections.List<int>),
            typeof(Il2CppCollections.ICollection<int>), typeof(int), typeof(int),
        };
        private const string DoingDay = "shaping the end-of-day rewards, the game's rewards stay";
        private const string DoingRefresh = "shaping the refresh rewards, the game's rewards stay";

        public static void Apply(PatchKit hooks, Action<string> log)
        {
            _log = log;
            _hooks = hooks;
            hooks.Patch(typeof(OfferPatch), typeof(SurvivalPlanningComponent), "GetRandomSurvivalPlanIds", DayParameters,
                null, "ShapeDay", null,
                "hooked the end-of-day rewards",
                "the end of the day keeps the game's 3 rewards, with no extra locks and nothing kept away");
            hooks.Patch(typeof(OfferPatch), typeof(SurvivalPlanningComponent), "GetRandomSurvivalPlanIds", RefreshParameters,
                null, "ShapeRefresh", null,
                "hooked the rewards refresh",
                "a refresh keeps the game's 3 rewards, with no extra locks and nothing kept away");
        }

        public static void UseAlwaysOffered(IReadOnlyList<int> rewards) => _alwaysOffered = rewards;

        public static void Bought(int id)
        {
            if (_alwaysOffered.Contains(id)) LiveScreen.Book.RecordBuy(id, RunGame.Day());
        }

        // One day's groups from the game's own daily table.
        public static IReadOnlyList<RewardGroup> DayGroups(int day)
        {
            var daily = GameSingleton.Existing<ConfigManager>()?.GetDailyRandomConfig(day);
            Il2CppCollections.List<int> plans = daily?.RandomPlanID;
            Il2CppCollections.List<int> amounts = daily?.RandomAmount;
            if (plans == null || amounts == null || plans.Count == 0 || amounts.Count == 0)
                return null;
            var groups = new List<RewardGroup>();
            for (int i = 0; i < plans.Count && i < amounts.Count; i++)
                groups.Add(new RewardGroup(plans[i], amounts[i]));
            return groups;
        }

        // What the offer plan is asked for: the screen's card count, the pin, the held
        // locks the game can still keep (the rest are dropped from the book), the bans,
        // and the always-offered rewards not already bought today.
        public static OfferAsk Ask(SurvivalPlanningComponent planning, int day, int pinnedId, int pinnedSlot)
        {
            PerkWatch.Refresh();
            var settings = LiveScreen.Settings;
            var book = LiveScreen.Book;
            var locks = book.Locks();
            var kept = locks.Where(held => planning.CanKeepPinnedPlan(held.Id)).ToList();
            int today = RunGame.Day();
            var always = _alwaysOffered.Where(id => planning.CanKeepPinnedPlan(id) && !book.WasBoughtOn(id, today)).ToList();
            if (kept.Count != locks.Count) book.SetLocks(kept);
            return new OfferAsk(settings.OptionCount, pinnedId, pinnedSlot, kept, id => book.IsBanned(id),
                settings.NoRepeatOnRefresh, always);
        }

        public static int? First(Il2CppCollections.List<int> rewards) =>
            rewards != null && rewards.Count > 0 ? rewards[0] : null;

        public static List<int> FromGame(Il2CppCollections.List<int> rewards)
        {
            var list = new List<int>(rewards.Count);
            for (int i = 0; i < rewards.Count; i++) list.Add(rewards[i]);
            return list;
        }
        public static Il2CppCollections.List<int> ToGame(IReadOnlyList<int> rewards)
        {
            var list = new Il2CppCollections.List<int>();
            foreach (var id in rewards) list.Add(id);
            return list;
        }

        private static void ShapeDay(SurvivalPlanningComponent __instance, int day,
            Il2CppCollections.ICollection<int> cooldownIds, int pinnedId, int pinnedSlot,
            Il2CppCollections.List<int> __result)
        {
            try
            {
                if (!LiveScreen.IsOn || __instance == null || __result == null) return;
                LiveScreen.NewDay();
                RewardDraw draw = (group, offered) => First(__instance.GetRandomIdsFromGroup(group, 1, day, ToGame(offered), cooldownIds));
                var gameOffer = FromGame(__result);
                Replace(__result, gameOffer,
                    OfferPlan.Day(gameOffer, Ask(__instance, day, pinnedId, pinnedSlot), DayGroups(day), draw),
                    $"day {day} end of day");
            }
            catch (Exception ex) { _hooks?.Fail(DoingDay, ex); }
        }

        // Two draws for a refresh: one that passes over the cards on screen and one that
        // may repeat them; bought cards are passed over by both. When the offer keeps the
        // screen, the player is told so.
        private static void ShapeRefresh(SurvivalPlanningComponent __instance, int day,
            Il2CppCollections.List<int> displayedIds, Il2CppCollections.List<int> buyedIds,
            Il2CppCollections.ICollection<int> cooldownIds, int pinnedId, int pinnedSlot,
            Il2CppCollections.List<int> __result)
        {
            try
            {
                if (!LiveScreen.IsOn || __instance == null || __result == null) return;
                RewardDraw avoid = (group, offered) => First(__instance.GetRandomIdsFromGroup(group, 1, day, displayedIds, buyedIds, ToGame(offered), cooldownIds));
                RewardDraw any = (group, offered) => First(__instance.GetRandomIdsFromGroup(group, 1, day, null, buyedIds, ToGame(offered), cooldownIds));
                var gameOffer = FromGame(__result);
                var ask = Ask(__instance, day, pinnedId, pinnedSlot);
                var offer = OfferPlan.Refresh(gameOffer, ask, DayGroups(day), avoid, any);
                bool keeps = OfferPlan.KeepsScreen(offer, ask);
                ListPatch.KeepScreen(keeps);
                Replace(__result, gameOffer, offer, $"day {day} refresh");
                UseFreeRefresh(pinnedId, __result.Count);
                if (keeps) Ac_PopText_AddPopText.SendAction(GameKey.Text_LogicAdapter_1);
            }
            catch (Exception ex) { _hooks?.Fail(DoingRefresh, ex); }
        }

        // A free refresh is spent only when the refresh drew a card besides a pinned one,
        // and only while the game charges nothing for a refresh.
        private static void UseFreeRefresh(int pinnedId, int drawn)
        {
            if (drawn > 0 && (pinnedId <= 0 || drawn > 1) && LiveScreen.IsFreeRefreshReady
                && GameKey._GlobalSetting_RefreshSurvivalCost == 0) LiveScreen.UseFreeRefresh();
        }

        private static void Replace(Il2CppCollections.List<int> result, IReadOnlyList<int> gameOffer,
            IReadOnlyList<int> offer, string when)
        {
            if (offer.SequenceEqual(gameOffer)) return;
            // The very list the game is handed, so it shows exactly what the player sees.
            result.Clear();
            foreach (var id in offer) result.Add(id);
            int missing = LiveScreen.Settings.OptionCount - offer.Count;
            _log($"{when}: the game offered {gameOffer.Count}, now {offer.Count}" +
                 (missing > 0 ? $" ({missing} short, the day had no more to give)" : ""));
        }
    }
}
