// The plug-in as the host starts it: loaded once through the stand-in chainloader into a fresh
// game folder, with a run started. Its state is static, so every test that uses it is in one
// collection and none runs beside another.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using MoreRewards;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoreRewards.Tests;

public sealed class PluginRun
{
    public PluginRun()
    {
        Paths.SetGameRoot(Directory.CreateTempSubdirectory("more-rewards-").FullName);
        Config = ConfigManager.Load(Path.Combine(AppContext.BaseDirectory, "game-data.json"));
        Plugin = IL2CPPChainloader.Instance.Load<Plugin>();
        World = BattleLogicWorld.Start(character: 1, points: 20);
        Frames.Step();
    }

    public ConfigManager Config { get; }
    public Plugin Plugin { get; }
    public BattleLogicWorld World { get; }
    public SurvivalResultsManager Results => World._SurvivalResultsManager;
    public string LogFile => Path.Combine(Paths.GameRootPath, "BepInEx", "more-rewards.log");

    public ConfigEntryBase Setting(string section, string key) => Plugin.Config[section, key];
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginRun>;
