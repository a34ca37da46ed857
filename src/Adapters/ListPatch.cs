using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using GameCore.HotUpdate.ReduxUI;
using ObservableCollections;
using Il2CppCollections = Il2CppSystem.Collections.Generic;
using MoreRewards.Core;

namespace MoreRewards.Adapters
{
    // Runs around the game building the rewards screen's card list. Before it, cards kept
    // from a refresh that found nothing new are put back into an empty list. After it,
    // a card under an extra lock is taken off the held locks once it is bought, and is
    // shown pinned until then.
    internal static class ListPatch
    {
        private const string Doing = "marking the extra locks on the rewards screen";
        private const string DoingKeep = "keeping the rewards screen after a refresh found nothing new";
        private static PatchKit _hooks;

        public static State_Web_RogueSelect State { get; private set; }
        public static int Version { get; private set; }

        public static void Apply(PatchKit hooks, Action<string> log)
        {
            _log = log;
            _hooks = hooks;
            hooks.Patch(typeof(ListPatch), typeof(Reducer_Web_RogueSelect), "BuildList",
                new[] { typeof(State_Web_RogueSelect) }, "PutBack", "MarkExtras", null,
                "hooked the rewards screen's card list",
                "extra locked cards do not show as locked and the mod's buttons on the cards do not update");
        }

        public static void Forget()
        {
            State = null;
            _kept = null;
        }

        // A refresh that keeps the screen: the cards now on it are kept, to be put back
        // if the rebuilt list comes back empty.
        public static void KeepScreen(bool keep) =>
            _kept = keep && State?.CachedSurvivalPlanIds is Il2CppCollections.List<int> on ? OfferPatch.FromGame(on) : null;

        private static List<int> _kept;

        private static void PutBack(State_Web_RogueSelect __0)
        {
            try
            {
                var kept = _kept;
                _kept = null;
                if (kept == null || !LiveScreen.IsOn || __0?.CachedSurvivalPlanIds is not { } on || on.Count != 0)
                    return;
                foreach (var id in kept)
                    on.Add(id);
                _log($"a refresh found nothing new, the {kept.Count} cards on screen stay");
            }
            catch (Exception ex) { _hooks?.Fail(DoingKeep, ex); }
        }

        private static void MarkExtras(State_Web_RogueSelect __0)
        {
            try
            {
                if (__0?.List == null) return;
                State = __0;
                Version++;
                if (!LiveScreen.IsOn) return;

                var book = LiveScreen.Book;
                var locks = book.Locks();
                if (locks.Count == 0) return;
                var keep = new List<RewardLock>(locks);

                // Purchased cards are no longer blocked; unbought cards stay pinned.
                var items = __0.List;
                int count = items.Count;
                for (int i = 0; i < count; i++)
                {
                    var item = items[i];
                    int id = item.Id.Value;
                    if (IndexOf(locks, id) < 0) continue;
                    if (item.Bought.Value)
                    {
                        for (int held = IndexOf(keep, id); held >= 0; held = IndexOf(keep, id))
                            keep.RemoveAt(held);
                    }
                    else
                    {
                        item.Pinned.Value = true;
                    }
                }
                if (keep.Count != locks.Count) book.SetLocks(keep);
            }
            catch (Exception ex) { _hooks?.Fail(Doing, ex); }
        }

        // Ids can repeat, so this finds a position, not just whether one exists.
        private static int IndexOf(IReadOnlyList<RewardLock> locks, int id)
        {
            for (int i = 0; i < locks.Count; i++)
                if (locks[i].Id == id) return i;
            return -1;
        }

        private static Action<string> _log = _ => { };
    }
}
