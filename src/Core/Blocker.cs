/*
 * Decides whether a reward can be taken by walking its facts in a fixed order and returning the
 * first blocking reason as English or Chinese text, or null when nothing blocks it.
 */
namespace MoreRewards.Core;

/// <summary>
/// The facts about a reward that decide whether it can be taken.
/// </summary>
public sealed record RewardFacts(
    bool IsAvailable,
    bool IsBanned,
    bool IsOwned,
    bool IsReget,
    bool IsModeBlocked,
    IReadOnlyList<string> OnlyFor,
    IReadOnlyList<string> MissingNeeds,
    int FromDay,
    bool IsValid);

public static class Blocker
{
    /// <summary>The first reason a reward cannot be taken, or null if it can be.</summary>
    public static string? Why(RewardFacts facts, int day, Language language, bool allowsEarly = false)
    {
        // Order decides which reason shows: a reward that is both banned and owned reports the
        // ban, and an owned one with IsReget set falls through to the later checks.
        if (!facts.IsAvailable) return Say(language, "Switched off in the game", "游戏中已关闭");
        if (facts.IsBanned) return Say(language, "Banned this run", "本局已禁用");
        if (facts.IsOwned && !facts.IsReget) return Say(language, "You own it", "已拥有");
        if (facts.IsModeBlocked) return Say(language, "Not in this game mode", "当前模式不可用");
        if (facts.OnlyFor.Count > 0)
        {
            return language == Language.Chinese
                ? "仅限 " + string.Join("、", facts.OnlyFor)
                : "For " + string.Join(", ", facts.OnlyFor) + " only";
        }

        // Only a later start day blocks: on day 3 a reward with FromDay 5 reads From day 5, while
        // FromDay 3 passes.
        if (facts.FromDay > day)
        {
            return language == Language.Chinese ? "第 " + facts.FromDay + " 天起" : "From day " + facts.FromDay;
        }

        if (facts.MissingNeeds.Count > 0)
        {
            // allowsEarly lets missing needs through by returning null at once, so IsValid is not
            // checked for such a reward.
            if (allowsEarly) return null;
            return language == Language.Chinese
                ? "需要先获得 " + string.Join("、", facts.MissingNeeds)
                : "Needs " + string.Join(", ", facts.MissingNeeds) + " first";
        }

        return facts.IsValid ? null : Say(language, "Not available yet", "暂不可用");
    }

    /// <summary>Why a found reward greys out in the shop once today's purchases are spent.</summary>
    public static string NoBuysLeft(Language language)
        => Say(language, "No shop purchases left today", "今日购买次数已用完");

    /// <summary>
    /// Any language other than Chinese gets the English text.
    /// </summary>
    public static string Say(Language language, string english, string chinese)
        => language == Language.Chinese ? chinese : english;
}
