/*
 * Menu languages; Chinese picks a setting description's second line.
 */
namespace MoreRewards.Core;

public enum Language
{
    English,
    Chinese
}
