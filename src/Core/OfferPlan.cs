/*
 * Builds the list of card ids an offer shows when the offer is refreshed, at day end, or when one
 * slot is swapped. Each path first turns the game pin and Extras into locks. It then keeps the
 * always ids and the game's own surviving picks, and tops up the rest from drawn groups through
 * OfferFill. Locked ids are inserted at their slots last. Every draw is wrapped by Wanted, so
 * cards already on screen and unwanted cards are never picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

// a panel turns what it wants into this, the game fills in singles and packs
public sealed record OfferAsk(
    int Count,                              // how many cards the offer shows
    int GamePin,                            // card pinned by the game, 0 when none
    int GamePinSlot,                        // where it lands when the game still offers it
    IReadOnlyList<RewardLock> Extras,       // further pinned cards, on top of AlwaysOffered
    Func<int, bool> IsUnwanted,             // rejects cards that must not be offered
    bool NoRepeat = false,                  // a card can't surface twice in a run
    IReadOnlyList<int>? Always = null       // ids added to every offer, on top of what the game rolled
)
{
    /// <summary>
    /// A null Always reads as an empty list, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<int> AlwaysOffered => Always ?? Array.Empty<int>();
}

// what the refresh keeps vs redraws
public static class OfferPlan
{
    public static bool KeepsScreen(IReadOnlyList<int> refreshed, OfferAsk ask)
    {
        // True only when the refresh brought nothing back, the game pins nothing, and there are
        // still Extras or always ids to show.
        return refreshed.Count == 0 && ask.GamePin <= 0 && (ask.Extras.Count > 0 || ask.AlwaysOffered.Count > 0);
    }

    public static IReadOnlyList<int> Refresh(IReadOnlyList<int> gameOffer, OfferAsk ask, IReadOnlyList<RewardGroup>? groups, RewardDraw unseen, RewardDraw seenBefore)
    {
        var locks = Locks(gameOffer, ask);
        // These are all the copies of the game pin in the game's offer, and they are all Refresh
        // returns when nothing else survives.
        var pinned = gameOffer.Where(id => id == ask.GamePin).ToList();
        if (groups == null)
        {
            return Place(Free(gameOffer, Ids(locks), _ => false), locks);
        }

        // always ids go first; the game re-offer only fills what's left after our ids and draws
        var always = Always(ask, locks);
        // Always ids skip locked and unwanted cards and are capped at Count minus locks minus one,
        // so Count 3 with one lock allows a single always id.
        var shown = Ids(locks).Concat(always).ToList();
        // For example, Count 4 with one lock and one always id leaves 2 open slots, which the
        // game's own free picks fill first, in its order.
        var missing = Math.Max(0, ask.Count - shown.Count);
        var fill = Free(gameOffer, shown, ask.IsUnwanted).Take(missing).ToList();
        // When NoRepeat is set, the seen-before draw always yields null, so only unseen cards can
        // top up.
        fill.AddRange(OfferFill.TopUpRefresh(fill, missing, groups, Wanted(unseen, shown, ask.IsUnwanted), ask.NoRepeat ? (_, _) => null : Wanted(seenBefore, shown, ask.IsUnwanted)));
        // An empty fill drops the always ids and Extras, leaving only the copies of the game pin.
        return fill.Count == 0 ? pinned : Place([.. always, .. fill], locks);
    }

    /// <summary>
    /// Follows the same flow as Refresh but with a single draw and no pinned fallback, so an empty
    /// fill still returns the always ids and the locks.
    /// </summary>
    public static IReadOnlyList<int> Day(IReadOnlyList<int> gameOffer, OfferAsk ask, IReadOnlyList<RewardGroup>? groups, RewardDraw draw)
    {
        var locks = Locks(gameOffer, ask);
        if (groups == null)
        {
            return Place(Free(gameOffer, Ids(locks), _ => false), locks); // nothing to draw from, trust the game
        }

        var always = Always(ask, locks);
        var taken = Ids(locks).Concat(always).ToList();
        var budget = Math.Max(0, ask.Count - taken.Count);
        var fill = Free(gameOffer, taken, ask.IsUnwanted).Take(budget).ToList();
        fill.AddRange(OfferFill.TopUp(fill, budget, groups, Wanted(draw, taken, ask.IsUnwanted)));
        return Place([.. always, .. fill], locks);
    }

    public static IReadOnlyList<int> Replace(IReadOnlyList<int> current, int slot, OfferAsk ask, IReadOnlyList<RewardGroup>? groups, RewardDraw draw)
    {
        // An out-of-range slot leaves the offer untouched.
        if (slot < 0 || slot >= current.Count)
        {
            return current;
        }

        var held = current.ToList(); // slot holder included, so the redraw never brings the old card back
        var shown = current.ToList();
        shown.RemoveAt(slot);
        if (groups == null) // nothing to redraw from
        {
            // The slot is dropped, so the offer comes back one card shorter.
            return shown;
        }
        // what's already on screen counts, never a duplicate in one offer
        var redraw = Wanted(draw, Ids(Locks(current, ask)), ask.IsUnwanted);
        var order = groups.Where(group => group.Amount > 0).Select(group => group.Id).Distinct().ToList(); // duplicates don't help
        for (var offset = 0; offset < order.Count; offset++) // try each group in turn, starting at the slot's
        {
            // The start group is the slot modulo the group count, so with 3 groups slot 4 tries
            // groups 1, 2, then 0. The first non-null pick goes back into the same slot.
            if (redraw(order[(slot + offset) % order.Count], held) is int redrawn)
            {
                shown.Insert(slot, redrawn);
                break;
            }
        }
        // If no group yields a card, or no group has a positive Amount, the offer stays one card
        // shorter.
        return shown;
    }

    // game pin only counts while it is offered again, it may already travel in Extras
    private static IReadOnlyList<RewardLock> Locks(IReadOnlyList<int> gameOffer, OfferAsk ask)
    {
        var pinned = ask.GamePin > 0 && gameOffer.Contains(ask.GamePin);
        // While the game pin is added, Extras carrying its id are dropped, so that card is never
        // locked twice; otherwise the Extra keeps it.
        var locks = ask.Extras.Where(extra => !pinned || extra.Id != ask.GamePin).ToList();
        if (pinned)
        {
            locks.Add(new RewardLock(ask.GamePin, ask.GamePinSlot));
        }
        return locks;
    }

    // locked ids are skipped here, and one slot is always left spare
    private static List<int> Always(OfferAsk ask, IReadOnlyList<RewardLock> locks) =>
        ask.AlwaysOffered.Where(id => locks.All(held => held.Id != id) && !ask.IsUnwanted(id)).Distinct().Take(Math.Max(0, ask.Count - locks.Count - 1)).ToList();

    private static List<int> Ids(IReadOnlyList<RewardLock> locks) => locks.Select(held => held.Id).ToList();

    /// <summary>
    /// Keeps the game's order and removes held ids, unwanted ids and duplicates. The no-groups
    /// paths pass a filter that rejects nothing.
    /// </summary>
    private static List<int> Free(IReadOnlyList<int> gameOffer, IReadOnlyList<int> held, Func<int, bool> isUnwanted) =>
        gameOffer.Where(id => !held.Contains(id) && !isUnwanted(id)).Distinct().ToList();

    // slots ascend, so each insert lands where its slot stays aligned
    private static IReadOnlyList<int> Place(List<int> free, IReadOnlyList<RewardLock> locks)
    {
        // Mutates and returns the given list. A slot past the end is clamped, so free [3,5] with 7
        // locked at slot 1 and 8 at slot 9 gives [3,7,5,8].
        foreach (var held in locks.OrderBy(held => held.Slot))
        {
            free.Insert(Math.Clamp(held.Slot, 0, free.Count), held.Id);
        }
        return free;
    }

    // bounded: unwanted picks are skipped and redrawn a few times
    private static RewardDraw Wanted(RewardDraw draw, IReadOnlyList<int> held, Func<int, bool> isUnwanted) =>
        (group, offered) =>
        {
            // Holds the ids already offered plus the held ids, and grows with each rejected pick
            // so that pick isn't drawn again.
            var taken = offered.Concat(held).ToList();
            for (var attempt = 0; attempt < RedrawBudget; attempt++)
            {
                // A null draw, or a pick that is already taken, ends the search at once instead of
                // retrying.
                if (draw(group, taken) is not int pick || taken.Contains(pick))
                {
                    return null;
                }
                if (!isUnwanted(pick))
                {
                    return pick;
                }
                taken.Add(pick);
            }
            return null;
        };

    /// <summary>
    /// This is the most draws made for one pick before Wanted gives up with null.
    /// </summary>
    public const int RedrawBudget = 10;
}
