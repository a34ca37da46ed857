/*
 * Queries over the reward data: whether IDs exist in each table, what buff or condition a reward
 * maps to, next tiers, days and pool sizes.
 */
using System.Collections.Generic;

namespace MoreRewards.Core;

public interface IRewardTables
{
    bool IsReward(int id);

    bool HasTalent(int id);
    bool HasBuff(int id);
    bool HasEffect(int id);
    bool HasCondition(int id);

    int BlankCondition();

    bool HasDay(int day);

    bool HasPool(int id);

    int RewardBuff(int id);

    int RewardCondition(int id);

    int? EffectRunning(string script);

    int NextTier(int id);

    IReadOnlyList<DayEntry> GameDays();

    int PoolSize(int pool);
}
