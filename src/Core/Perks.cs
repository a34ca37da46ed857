/*
 * Totals, for one run, the effects of the rewards it still owns. Of keeps only the grants the
 * isOwned callback accepts. It then sums one named field over each effect's grants, and Whole
 * reads that field as a rounded whole number. A missing field, or a field that is not a number,
 * counts as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

/// <summary>
/// The values a run's owned rewards add up to.
///
/// Each reward grants a fixed effect of its own - more branch cards or locks,
/// free refreshes - read straight off the grant's fields.
/// </summary>
public sealed record Perks(
    /// <summary>Extra branch cards.</summary>
    int MoreCards,
    /// <summary>Extra locks.</summary>
    int MoreLocks,
    /// <summary>Free refreshes.</summary>
    int FreeRefreshes,
    /// <summary>Extra ban tokens.</summary>
    int BanTokens,
    /// <summary>Extra rate, in percent.</summary>
    int RatePercent,
    /// <summary>Extra cap.</summary>
    int CapAdd)
{
	/// <summary>The values of a run that owns nothing.</summary>
	public static readonly Perks None = new(0, 0, 0, 0, 0, 0);

	/// <summary>Sums each effect's fields over every grant that is still owned.</summary>
	public static Perks Of(
        IEnumerable<MrGrant> grants, Func<int, bool> isOwned)
    {
        // ToList evaluates the ownership filter once, so isOwned runs once per grant rather than
        // again in each of the six sums below.
        var owned = grants.Where(grant => isOwned(grant.RewardId)).ToList();

		// Effect names must match exactly, and several owned grants of one effect add up. For
		// example, two more-cards grants with IntValue0 of 2 and 3 give MoreCards 5. An effect
		// with no owned grants sums to 0.
		int Sum(string effect, string field) => owned
		    .Where(grant => grant.Effect == effect)
		    .Sum(grant => Whole(grant.Fields, field));

		// The investor effect feeds two values: IntValue0 becomes RatePercent and IntValue1
		// becomes CapAdd.
		return new Perks(
            Sum(RewardPlan.MoreCards, RewardPlan.CountField),
            Sum(RewardPlan.MoreLocks, RewardPlan.CountField),
            Sum(RewardPlan.FreeRefresh, RewardPlan.CountField),
            Sum(RewardPlan.BanTokens, RewardPlan.CountField),
            Sum(RewardPlan.Investor, RewardPlan.RateField),
            Sum(RewardPlan.Investor, RewardPlan.CapField));
    }

	/// <summary>
	/// A number field's value, rounded to a whole number, or `0` when it is
	/// missing or not a number. The last setting of the field wins.
	/// </summary>
	public static int Whole(
        IReadOnlyList<FieldSet> fields, string field) =>
	        fields.LastOrDefault(set => set.Field == field)?.Value is FieldValue.Number number
	        ? (int)Math.Round(number.Value)
	        : 0;
}
