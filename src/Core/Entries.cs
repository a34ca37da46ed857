/*
 * Immutable records hold reward settings and per-day pool amounts; RewardEntry also derives the
 * block of consecutive ids that its tiers occupy, and DayEntry groups one day's DayPool pairs.
 */
using System.Collections.Generic;

namespace MoreRewards.Core;

/// <summary>
/// A reward (possibly a parent that expands into tiers).
/// </summary>
public sealed record RewardEntry(
    int Id,
    bool Enabled,
    int? CopyFrom,
    LocalText? Name,
    LocalText? Description,
    int? Cost,
    IReadOnlyList<int>? Needs,
    IReadOnlyList<int>? Furniture,
    int? FromDay, int? ToDay, int? AnyDay, // day range
    bool AlwaysOffered,
    int? Layers,
    IReadOnlyList<PoolEntry>? Pools,
    IReadOnlyList<FieldSet>? Fields,
    IReadOnlyList<GiveEntry>? Gives,
    IReadOnlyList<LevelEntry>? Levels,
    IReadOnlyList<RowEntry>? Buffs,
    IReadOnlyList<RowEntry>? Effects)
{
    public const int MaxLevels = 10; public const int MaxGives = 10;
    /// <summary>Number of tier ids this reward expands into (Id..Id+LevelCount-1); 1 without levels.</summary>
    public int LevelCount => Levels?.Count ?? 1;
    /// <summary>
    /// For example, Id 40 with three levels yields 40, 41 and 42, and with Levels null it yields
    /// only 40. An empty Levels list yields no ids. Enumerable.Range throws if the last id would
    /// pass int.MaxValue.
    /// </summary>
    public IEnumerable<int> Ids => System.Linq.Enumerable.Range(Id, LevelCount);
}
/// <summary>One pool's setting for one day.</summary>
public sealed record DayPool(int Pool, int Amount);
/// <summary>One day with its pool settings.</summary>
public sealed record DayEntry(int Day, IReadOnlyList<DayPool> Pools);
