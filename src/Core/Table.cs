/*
 * Enumerates the four tables the mod refers to by kind.
 */
namespace MoreRewards.Core;

public enum Table
{
    Effect,
    Buff,
    Condition,
    Reward,
}
