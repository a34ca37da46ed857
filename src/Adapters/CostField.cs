/*
 * Tick, called with a time value, runs Check at most once per CheckSeconds. Check tells the keeper
 * whether a free refresh is ready, reads the game's cost and asks the keeper for a write. A write
 * sets the static, notifies a running results screen and stores Params1 in the table entry. It is
 * then recorded as a claim or a put-back, and logged.
 */
using System;
using MoreRewards.Core;
using GameCore.HotUpdate;
using ExiledToolkit;
using ExiledToolkit.Game;

namespace MoreRewards.Adapters;

/// <summary>Keeps the refresh cost where the mod put it, once a second.</summary>
internal sealed class CostField
{
    private const float CheckSeconds = 1f;

    private readonly CostKeeper _keeper;
    private readonly Action<string> _log;
    private float _nextCheckAt;
    private bool _hasLoggedPutBack;

    public CostField(CostKeeper keeper, Action<string> log)
    {
        _keeper = keeper;
        _log = log;
    }

    public void Tick(float now)
    {
        // The first call runs at once, since _nextCheckAt starts at 0; e.g. with the next check
        // due at 11.0, a call at 10.3 is skipped.
        if (now < _nextCheckAt)
        {
            return;
        }
        _nextCheckAt = now + CheckSeconds;
        Check();
    }

    public void Check()
    {
        // Given before Next so the keeper decides with the current free-refresh state.
        _keeper.UseFree(LiveScreen.IsFreeRefreshReady);
        // The game's current value, from the table while the static is not set.
        var gameCost = GameKey._GlobalSetting_RefreshSurvivalCost;
        // Zero or below is treated as not set; LoadGameCost also gives 0 until the table is
        // loaded.
        if (gameCost <= 0)
        {
            gameCost = LoadGameCost();
        }
        if (_keeper.Next(gameCost) is not { } write)
        {
            return;
        }
        Write(write);
        Report(write);
    }

    private static void Write(CostWrite write)
    {
        GameKey._GlobalSetting_RefreshSurvivalCost = write.Cost;
        ShowCost(write.Cost);
        // Without the table entry, only the static and the notice change, and no claim is
        // recorded.
        if (TableEntry() is not { } entry)
        {
            return;
        }
        entry._Params1_k__BackingField = write.Cost;
        // A write keeps the change; putting the game's value back needs the bookkeeping reverted too.
        ClaimEntry(write);
    }

    // Only mid-run.
    private static void ShowCost(int cost)
    {
        if (RunGame.Results() is null)
        {
            return;
        }
        EventDispatcherTools.NotifyGlobal(EnumNotify_Common.SurvivalPointUpdated, cost);
    }

    private static void ClaimEntry(CostWrite write)
    {
        var key = GameKey.Key_GlobalSetting_RefreshSurvivalCost;
        const string field = "Params1";
        // Writing back the game's own cost is recorded as a put-back, not as a claim.
        if (write.Cost == write.GameCost)
        {
            Claims.PutBack(Plugin.Guid, "Config_GlobalSetting", key, field);
            return;
        }
        Claims.Wrote(Plugin.Guid, "Config_GlobalSetting", key, field, write.Cost);
    }

    // The game's value, once its table is loaded.
    private static int LoadGameCost() =>
        TableEntry() is not null ? GameKey.GlobalSetting_RefreshSurvivalCost : 0;

    private static Config_GlobalSetting? TableEntry()
    {
        var table = GameSingleton.Existing<ConfigManager>()?._Config_GlobalSetting_Dict;
        return table is not null && GameKey.Key_GlobalSetting_RefreshSurvivalCost is { } key && table.TryGetValue(key, out var entry)
            ? entry
            : null;
    }

    // Once: this re-asserts every second, so "put back" would be a standing line.
    private void Report(CostWrite write)
    {
        if (!write.IsPutBack)
        {
            _log($"refresh cost is now {write.Cost} survival points (the game's is {write.GameCost})");
            return;
        }
        // The flag is never reset, so only the first put-back per instance is logged, while other
        // writes always are.
        if (!_hasLoggedPutBack)
        {
            _log($"the refresh cost was changed by something else; put back to {write.Cost} (reported once)");
        }
        _hasLoggedPutBack = true;
    }
}
