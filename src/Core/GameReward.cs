/*
 * Immutable shapes for a reward, its levels with cost, texts, script and pools, its unlock rules,
 * and the characters and icons it refers to.
 */
namespace MoreRewards.Core;

public sealed record GameRewardLevel(
	int Id,
	int Cost,
	LocalText Name,
	LocalText Description,
	string Script,
	IReadOnlyList<FieldSet> Values,
	IReadOnlyList<PoolEntry> Pools
);

public sealed record GameRules(
	bool IsReget,
	int Endless,
	IReadOnlyList<int> Characters,
	int Layers,
	int FromDay,
	IReadOnlyList<string> AlsoNeeds
)
{
	/// <summary>
	/// Shared empty rule set, with flags false, numbers zero and lists empty rather than null.
	/// </summary>
	public static readonly GameRules None = new(false, 0, Array.Empty<int>(), 0, 0, Array.Empty<string>());
}

public sealed record GameReward(
	int Id,
	int Available,
	string WebIcon,
	string Icon,
	IReadOnlyList<int> Needs,
	IReadOnlyList<int> Furniture,
	GameRules Rules,
	IReadOnlyList<GameRewardLevel> Levels
);

public sealed record GameCharacter(int Id, LocalText Name);
public sealed record GameIcon(string WebIcon, string Icon);
