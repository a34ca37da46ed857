/*
 * Reports game text as loaded only when both English and Chinese are present.
 */
namespace MoreRewards.Core;

public static class GameText
{
    public static bool IsLoaded(object? english, object? chinese)
    {
        return english is not null && chinese is not null;
    }
}
