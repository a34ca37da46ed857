/*
 * Holds one tag string, in the same ModManager form as the settings tags.
 */
namespace MoreRewards.Adapters;

internal static class WorldRule
{
    public const string Tag = "ModManager.WorldRule";
}
