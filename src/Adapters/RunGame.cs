/*
 * Reaches into the running battle world for its results manager, leading role, that role's
 * planning component and the current day. Each chain uses ?. so a missing link gives null, or 0
 * for the day.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate.Battle.Logic;

namespace MoreRewards.Adapters;

// The one place that knows how to reach into a running game: every path below is the kind that
// misses in silence rather than failing.
internal static class RunGame
{
    public static SurvivalResultsManager Results() => GameSingleton.Existing<BattleLogicWorld>()?._SurvivalResultsManager;
    public static LeadingRole Role() => GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole();

    /// <summary>
    /// Null when there is no leading role.
    /// </summary>
    public static SurvivalPlanningComponent Planning() => Role() is { } role
        ? AgentTools.GetAgentComponent<SurvivalPlanningComponent>(role) : null;

    /// <summary>The current day, 0 when no game is running.</summary>
    public static int Day() => GameSingleton.Existing<BattleLogicWorld>()?._GameTimeManager?.GetDay() ?? 0;
}
