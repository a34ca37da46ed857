/*
 * Hands ICounters reads and writes straight to the game's GameCounter, by key.
 */
using GameCore.HotUpdate.Battle.Logic;

namespace MoreRewards.Adapters;

/// <summary>The game's counters.</summary>
internal sealed class GameCounters : MoreRewards.Core.ICounters
{
    public int Get(string key) => GameCounter.GetCounter(key);

    public void Set(string key, int value) => GameCounter.SetCounter(key, value);
}
