namespace MoreRewards.Core;

/// <summary>
/// The refresh cost the screen charges.
///
/// A positive game cost is lowered by one and raised by half the option count;
/// a cost of zero or less is kept as it is.
/// </summary>
public static class RefreshCost
{
	/// <summary>The cost with the option-count correction applied.</summary>
	public static int Auto(int gameCost, int optionCount) =>
		gameCost > 0 ? gameCost - 1 + optionCount / 2 : gameCost;

	/// <summary>The fixed refresh cost when one is set, otherwise the corrected cost.</summary>
	public static int Target(int gameCost, RewardSettings settings) =>
	    settings.FixedRefreshCost ?? Auto(gameCost, settings.OptionCount);
}
