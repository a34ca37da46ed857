/*
 * Groups the game's rewards, templates by name, items, pools, characters, days and a map of pool
 * sizes into one record, exposed through read-only views once built.
 */
namespace MoreRewards.Core;

// One read of all the game's reward collections. Everything downstream is a pure
// transformation of this.
public sealed record GameSnapshot(
    IReadOnlyList<GameReward> Rewards,

    // Template name to its field sets.
    IReadOnlyDictionary<string, IReadOnlyList<FieldSet>> Templates,

    IReadOnlyList<GameIcon> Items,

    IReadOnlyList<int> Pools,

    IReadOnlyList<GameCharacter> Characters,

    IReadOnlyList<DayEntry> Days,

    IReadOnlyDictionary<int, int> PoolSizes)
{
    /// <summary>
    /// A shared instance whose lists and dictionaries all exist but hold nothing, so code can read
    /// any member without a null check.
    /// </summary>
    public static readonly GameSnapshot Empty = new(
        Array.Empty<GameReward>(),
        new Dictionary<string, IReadOnlyList<FieldSet>>(),
        Array.Empty<GameIcon>(),
        Array.Empty<int>(),
        Array.Empty<GameCharacter>(),
        Array.Empty<DayEntry>(),
        new Dictionary<int, int>());
}
