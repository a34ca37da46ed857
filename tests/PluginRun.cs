// The plug-in as the host starts it: loaded once through the stand-in chainloader into a fresh
// game folder, with a run started. Its state is static, so every test that uses it is in one
// collection and none runs beside another.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GameCore.HotUpdate;
using ExiledToolkit.Web;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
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
        ConfigManager.Load(DataFile);
        IL2CPPChainloader.Instance.AddLoaded("com.dev.survivallog.windpower", typeof(WindPower.WindBoosts));
        Plugin = IL2CPPChainloader.Instance.Load<Plugin>();
        NewRun();
    }

    public static string DataFile => Path.Combine(AppContext.BaseDirectory, "game-data.json");
    public ConfigManager Config => Singletons.Get<ConfigManager>();
    public Plugin Plugin { get; }
    public BattleLogicWorld World { get; private set; }

    /// <summary>Starts a new run on day 1 with 20 survival points.</summary>
    public void NewRun()
    {
        World = BattleLogicWorld.Start(character: 1, points: 20);
        SurvivalPlanningComponent.Dice = new Random(7);
        Frames.Step();
    }
    public SurvivalResultsManager Results => World._SurvivalResultsManager;
    public SurvivalPlanningComponent Planning => AgentTools.GetAgentComponent<SurvivalPlanningComponent>(World._AgentManager.GetLeadingRole());
    public string LogFile => Path.Combine(Paths.GameRootPath, "BepInEx", "more-rewards.log");

    public List<int> Cards => State_Web_RogueSelect.Current.CachedSurvivalPlanIds.ToList();

    /// <summary>Sets a setting until the result is disposed.</summary>
    public IDisposable Set(string section, string key, object value)
    {
        var entry = Plugin.Config[section, key];
        var old = entry.BoxedValue;
        entry.BoxedValue = value;
        return new Undo(() => entry.BoxedValue = old);
    }

    /// <summary>Runs frames long enough for every once-a-second check to run.</summary>
    public void Wait(double seconds = 1.1) => Frames.RunFor(seconds);

    /// <summary>What the mod logs while the action runs.</summary>
    public string LogOf(Action action)
    {
        var before = File.ReadAllText(LogFile).Length;
        action();
        return File.ReadAllText(LogFile)[before..];
    }

    /// <summary>Saves the rewards file through the Rewards tab, applied within a second.</summary>
    public void SaveRewards(string json)
    {
        PageInbox.Post("slmod|morerewards|rewards|save|" + json);
        Wait();
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

/// <summary>The web view as the tests see it: keeps every script the plug-in runs there, answers none.</summary>
public sealed class SentScripts(string global) : IWebView
{
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Scripts = new();

    public void Run(string javaScript, Action<string> reply) => Scripts.Enqueue(javaScript);

    public string Last(string call) => Scripts.LastOrDefault(script => script.Contains(global + "." + call + "(")) ?? "";
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginRun>;
