/*
 * Choices for how often the shop resets: daily, weekly or never.
 */
namespace MoreRewards.Core;

public enum ShopReset
{
    Day,
    Week,
    Never
}
