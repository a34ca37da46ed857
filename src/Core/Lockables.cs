/*
 * Decides how a click changes a reward's lock, tops up reward offers from weighted groups, and
 * finds each day's main pool. LockBook keeps the game's single pin apart from the extra locks,
 * which it holds in new lists rather than changing the given ones. OfferFill draws through a
 * rotation in which each group's id repeats by its amount. MainPools picks the largest pool with a
 * positive amount for each day, after swapping in any matching day edits.
 */
namespace MoreRewards.Core;

public static class LockBook
{
    public static LockMove Click(int id,
                                 int gamePin,
                                 IReadOnlyList<RewardLock> extras,
                                 int maxLocked)
    {
        if (gamePin > 0 && id == gamePin)
        {
            return LockMove.UnpinGame;
        }

        if (extras.Any(extra => extra.Id == id))
        {
            return LockMove.RemoveExtra;
        }

        if (gamePin <= 0)
        {
            return LockMove.PinGame;
        }

        // The game pin counts toward maxLocked: with a limit of 3, a pin plus two extras already
        // gives Full.
        return 1 + extras.Count >= maxLocked ? LockMove.Full : LockMove.AddExtra;
    }

    public static IReadOnlyList<RewardLock> Without(IReadOnlyList<RewardLock> extras, int id)
    {
        return extras.Where(extra => extra.Id != id).ToList();
    }

    public static IReadOnlyList<RewardLock> With(IReadOnlyList<RewardLock> extras, RewardLock added)
    {
        // Removing the id first keeps ids unique and moves a re-added id to the end.
        return Without(extras, added.Id).Append(added).ToList();
    }
}

public static class OfferFill
{
    public static IReadOnlyList<int> TopUp(IReadOnlyList<int> offered,
                                           int target,
                                           IReadOnlyList<RewardGroup> groups,
                                           RewardDraw draw)
    {
        // Copying offered lets the draws see existing ids for duplicate checks and the target,
        // while only the new ids are returned.
        var shown = offered.ToList();
        var added = new List<int>();

        Fill(shown, added, target, Rotation(groups), draw);

        return added;
    }

    public static IReadOnlyList<int> TopUpRefresh(IReadOnlyList<int> offered,
                                                  int target,
                                                  IReadOnlyList<RewardGroup> groups,
                                                  RewardDraw unseen,
                                                  RewardDraw seenBefore)
    {
        var shown = offered.ToList();
        var added = new List<int>();
        var order = Rotation(groups);

        Fill(shown, added, target, order, unseen);

        // When nothing was offered and the unseen draw added nothing, the seen-before draw is not
        // tried.
        if (shown.Count == 0)
        {
            return added;
        }

        Fill(shown, added, target, order, seenBefore);

        return added;
    }

    private static void Fill(List<int> shown, List<int> added, int target,
                             IReadOnlyList<int> rotation, RewardDraw draw)
    {
        var stopped = new HashSet<int>();
        var groupCount = rotation.Distinct().Count();

        // A group stops after its first null or repeated draw, and filling ends at the target or
        // once every distinct group has stopped. Example: with target 4, two ids shown and
        // rotation A, A, B, A draws 7, then draws 7 again and stops, and B draws 9, which reaches
        // four. An empty rotation gives no steps.
        for (var step = 0; shown.Count < target && stopped.Count < groupCount; step++)
        {
            var group = rotation[step % rotation.Count];
            if (stopped.Contains(group))
            {
                continue;
            }

            if (draw(group, shown) is { } reward && !shown.Contains(reward))
            {
                shown.Add(reward);
                added.Add(reward);
            }
            else
            {
                stopped.Add(group);
            }
        }
    }

    private static IReadOnlyList<int> Rotation(IReadOnlyList<RewardGroup> groups)
    {
        // Groups A:2 and B:1 give A, A, B, and a group with an amount of zero or less is dropped.
        return groups.Where(group => group.Amount > 0)
                     .SelectMany(group => Enumerable.Repeat(group.Id, group.Amount))
                     .ToList();
    }
}

public static class MainPools
{
    public static IReadOnlyList<int> Of(IEnumerable<DayEntry> days, Func<int, int> size)
    {
        var mains = new List<int>();

        foreach (var day in days)
        {
            var main = MainOf(day, size);
            // Days without a positive pool give 0 and are skipped, and each main appears once, in
            // the order of the first day that has it.
            if (main != 0 && !mains.Contains(main))
            {
                mains.Add(main);
            }
        }

        return mains;
    }

    public static int MainOf(DayEntry day, Func<int, int> size)
    {
        var best = 0;
        var most = -1;

        foreach (var pool in day.Pools.Where(pool => pool.Amount > 0))
        {
            var count = size(pool.Pool);
            // The strict comparison keeps the first pool on ties, and starting from -1 lets a pool
            // of size 0 still win.
            if (count > most)
            {
                best = pool.Pool;
                most = count;
            }
        }

        return best;
    }

    public static IEnumerable<DayEntry> Days(IReadOnlyList<DayEntry> gameDays,
                                             IReadOnlyList<DayEdit> fileDays)
    {
        return gameDays.Select(day =>
                               {
                                   var edit = fileDays.FirstOrDefault(edit => edit.Day == day.Day);
                                   if (edit is null)
                                   {
                                       return day;
                                   }

                                   // Zip pairs pools with amounts by position and drops the extras
                                   // from the longer list.
                                   var pools = edit.Pools.Zip(edit.Amounts,
                                                              (pool, amount) => new DayPool(pool,
                                                                   amount)).ToList();
                                   return new DayEntry(day.Day, pools);
                               });
    }
}
