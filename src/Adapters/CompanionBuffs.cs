/*
 * Postfixes on BuffComponent's AddBuff and RemoveBuff look up the buff id in Riders, which Use
 * fills from the chosen companions. They then add or remove that companion's extra buffs on the
 * same component. The remove hook is only installed if the add hook is, so extras are never added
 * without a way to take them off.
 */
using System;
using System.Collections.Generic;
using MoreRewards.Core;
using GameCore.HotUpdate.Battle.Logic;
using ExiledToolkit.Game;

namespace MoreRewards.Adapters;

/// <summary>A companion reward is buffs a run picks up: every companion's, merged.</summary>
internal static class CompanionBuffs
{
    private const string Doing = "adding or removing a reward's extra buffs";
    private const string Consequence = "a reward that gives more than one thing gives only its first";
    private static readonly Dictionary<int, IReadOnlyList<int>> Riders = [];

    private static PatchKit? _hooks;

    public static void Apply(PatchKit hooks)
    {
        _hooks = hooks;
        if (!hooks.Patch(typeof(CompanionBuffs), typeof(BuffComponent), nameof(BuffComponent.AddBuff),
            [typeof(long), typeof(int)], null, nameof(AfterAdd), null, "", Consequence))
        {
            return;
        }
        hooks.Patch(typeof(CompanionBuffs), typeof(BuffComponent), nameof(BuffComponent.RemoveBuff),
            [typeof(int)], null, nameof(AfterRemove), null, "", Consequence);
    }

    // Rebuilt from the menu's selection each start, so a toggled companion takes effect per run.
    public static void Use(IReadOnlyList<Companion> companions)
    {
        // Cleared first so companions deselected since the last run leave no entries.
        Riders.Clear();
        foreach (var companion in companions)
        {
            // A later companion with the same LevelBuff replaces the earlier one's list.
            Riders[companion.LevelBuff] = companion.Buffs;
        }
    }

    private static void AfterAdd(BuffComponent __instance, long __0, int __1)
    {
        if (!Riders.TryGetValue(__1, out var extra))
        {
            return;
        }
        try
        {
            foreach (var buff in extra)
            {
                // Each nested AddBuff runs this postfix again, so an extra that is itself a level
                // buff brings its own extras; __0 is passed through unchanged.
                __instance.AddBuff(__0, buff);
            }
        }
        catch (Exception e)
        {
            _hooks?.Fail(Doing, e);
        }
    }

    private static void AfterRemove(BuffComponent __instance, int __0)
    {
        if (!Riders.TryGetValue(__0, out var extra))
        {
            return;
        }
        try
        {
            foreach (var buff in extra)
            {
                __instance.RemoveBuff(buff);
            }
        }
        catch (Exception e)
        {
            _hooks?.Fail(Doing, e);
        }
    }
}
