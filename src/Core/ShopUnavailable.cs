/*
 * Choices for showing unavailable shop goods: greyed out or hidden.
 */
namespace MoreRewards.Core;

public enum ShopUnavailable
{
    Grey,
    Hide
}
