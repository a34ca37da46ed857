/*
 * Group id paired with the number of turns it gets in the offer rotation.
 */
namespace MoreRewards.Core;

public readonly record struct RewardGroup(int Id, int Amount);
