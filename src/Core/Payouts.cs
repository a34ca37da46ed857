/*
 * Picks out one reward's grants by effect name and turns their fields into lottery point bands,
 * crate stacks and ban-token totals. Numeric fields are clamped, so each band is well ordered and
 * every crate stack has a count of at least one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

/// One reward copy’s band of points.
public readonly record struct PointRange(int Least, int Most);

/// One named stack in a rolled crate.
public readonly record struct CrateItem(int Item, int Count);

public static class Payouts
{
    public static IReadOnlyList<PointRange> LotteriesOf(IEnumerable<MrGrant> grants, int rewardId)
    {
        return Given(grants, rewardId, RewardPlan.Lottery).Select(Range).ToList();
    }

    public static IReadOnlyList<CrateItem> CratesOf(IEnumerable<MrGrant> grants, int rewardId)
    {
        return Given(grants, rewardId, RewardPlan.SupplyCrate).SelectMany(Items).ToList();
    }

    public static int BanTokensOf(IEnumerable<MrGrant> grants, int rewardId)
    {
        // Each grant's token count is floored at 0 before summing, so a negative grant cannot
        // cancel out another grant.
        return Given(grants, rewardId, RewardPlan.BanTokens).Sum(grant => Math.Max(Perks.Whole(grant.Fields, RewardPlan.CountField), 0));
    }

    public static int Draw(PointRange range, Func<int, int, int> next)
    {
        // Adds one to Most so the top of the band can be drawn when next takes an exclusive upper
        // bound, as Random.Next does. For example, the band (2, 5) calls next(2, 6).
        return next(range.Least, range.Most + 1);
    }

    private static IEnumerable<MrGrant> Given(IEnumerable<MrGrant> grants, int rewardId, string effect)
    {
        return grants.Where(grant => grant.RewardId == rewardId && grant.Effect == effect);
    }

    private static PointRange Range(MrGrant grant)
    {
        // Least is floored at 0, and Most is raised to at least Least. For example, -5 and 3 give
        // (0, 3), while 10 and 4 give (10, 10).
        int least = Math.Max(Perks.Whole(grant.Fields, RewardPlan.LeastField), 0);
        return new PointRange(least, Math.Max(Perks.Whole(grant.Fields, RewardPlan.MostField), least));
    }

    private static IEnumerable<CrateItem> Items(MrGrant grant)
    {
        IReadOnlyList<int> items = Numbers(grant.Fields, RewardPlan.ItemsField);
        IReadOnlyList<int> counts = Numbers(grant.Fields, RewardPlan.CountsField);
        // Items are paired with counts by index before any filtering, so dropping items at 0 or
        // below does not shift the pairing. A missing count or one below 1 becomes 1. For example,
        // Items [7, 0, 9] with Counts [3] give (7, 3) and (9, 1).
        return items
            .Select((item, k) => new CrateItem(
                Item: item,
                Count: k < counts.Count ? Math.Max(counts[k], 1) : 1))
            .Where(crate => crate.Item > 0);
    }

    private static IReadOnlyList<int> Numbers(IReadOnlyList<FieldSet> fields, string field)
    {
        // When a field appears more than once, the last set wins. A value that is not a number
        // list gives an empty list.
        return fields.LastOrDefault(set => set.Field == field)?.Value is FieldValue.Numbers list
            ? list.Values
            : Array.Empty<int>();
    }
}
