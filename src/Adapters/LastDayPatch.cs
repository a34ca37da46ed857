/*
 * Keeps a reward from being offered once its last day has passed, through a postfix on the game's
 * check for valid rewards. Apply installs the hook once, Use swaps in the map from reward ID to
 * last day, and KeepOut reads that map each time the game runs its check.
 */
using GameCore.HotUpdate.Battle.Logic;
using ExiledToolkit.Game;

namespace MoreRewards.Adapters;

/// <summary>
/// When a reward stops being on offer.
/// </summary>
internal static class LastDayPatch
{
    private const string Doing = "keeping rewards out after their last day, they may still be offered after it";

    private static PatchKit? _hooks;

    /// <summary>
    /// Starts empty, so KeepOut changes nothing until Use is called.
    /// </summary>
    private static IReadOnlyDictionary<int, int> _lastDays = new Dictionary<int, int>();

    public static void Apply(PatchKit hooks)
    {
        _hooks = hooks;
        // it narrows a true into a false rather than the reverse, leaving the checks the game made on their own.
        hooks.Patch(typeof(LastDayPatch), typeof(SurvivalPlanningComponent), nameof(SurvivalPlanningComponent.IsValidTalentId),
            [typeof(int), typeof(bool)], postfix: nameof(KeepOut),
            successDetail: "hooked the check for which rewards can be offered",
            failureEffect: "a reward with a last day (\"toDay\") is still offered after that day");
    }

    /// <summary>
    /// Handed the last day of each named reward.
    /// </summary>
    public static void Use(IReadOnlyDictionary<int, int> lastDays) => _lastDays = lastDays;

    private static void KeepOut(int talentId, ref bool __result)
    {
        try
        {
            if (!__result || _lastDays.Count == 0 || !_lastDays.TryGetValue(talentId, out var last)) return;
            // Strictly after the last day: with a last day of 5, the reward is still offered on
            // day 5 but not on day 6.
            if (RunGame.Day() > last)
                __result = false;
        }
        catch (Exception ex)
        {
            // The failure is reported and the game's own result is left as it was.
            _hooks?.Fail(Doing, ex);
        }
    }
}
