using BepInEx;
using Xunit;

namespace MoreRewards.Tests;

[Collection("plugin")]
public sealed class StartTests(PluginRun run)
{
    [Fact]
    public void Load_binds_the_settings_writes_the_default_rewards_file_and_logs_its_start()
    {
        var settings = File.ReadAllText(run.Plugin.Config.ConfigFilePath);
        Assert.Contains("[Rewards]", settings);
        Assert.Contains("## How many rewards you can choose from at the end of a day", settings);
        Assert.Contains("OptionCount = ", settings);
        Assert.Contains("[Shop]", settings);

        var rewards = File.ReadAllText(Path.Combine(Paths.ConfigPath, "MoreRewards.Rewards.json"));
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rewards.default.json")), rewards);

        Assert.Contains("===== More Rewards 0.12.2 started: on, interest off (the game's cap of 10)", File.ReadAllText(run.LogFile));
    }
}
