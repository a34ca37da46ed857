/*
 * Turns raw option-count and refresh-cost input into clamped, immutable settings; the private
 * constructor makes From the only way to build one.
 */
namespace MoreRewards.Core;

public sealed record RewardSettings
{
	public const int GameOptionCount = 3;
	public const int MostOptions = 20;
	public const int AutomaticRefreshCost = -1;
	public const int MostRefreshCost = 99;

	public static readonly RewardSettings Game = From(GameOptionCount, AutomaticRefreshCost);

	private readonly int optionCount;
	private readonly int? fixedRefreshCost;

	private RewardSettings(int optionCount, int? fixedRefreshCost)
	{
		this.optionCount = optionCount;
		this.fixedRefreshCost = fixedRefreshCost;
	}

	public int OptionCount => this.optionCount;
	public int? FixedRefreshCost => this.fixedRefreshCost;
	public bool AddsOptions => this.OptionCount > RewardSettings.GameOptionCount;
	/// <summary>
	/// Adding options counts as a cost change even when no fixed cost is set.
	/// </summary>
	public bool ChangesCost => this.FixedRefreshCost.HasValue || this.AddsOptions;

	public static RewardSettings From(int optionCount, int refreshCost)
	{
		var options = Math.Clamp(optionCount, RewardSettings.GameOptionCount, RewardSettings.MostOptions);
		// Any negative cost means no fixed cost (null), so From(50, 150) gives 20 options and cost
		// 99, and From(1, -5) gives 3 options and null.
		int? fixedRefreshCost = refreshCost >= 0 ? Math.Min(refreshCost, RewardSettings.MostRefreshCost) : null;
		return new RewardSettings(options, fixedRefreshCost);
	}
}
