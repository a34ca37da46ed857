/*
 * Runs the example host as its own dotnet process against a new temporary game folder. It feeds
 * the host a script of commands on standard input, then checks what the host prints and the files
 * it leaves in that folder. Each test builds its folder, passes its commands to Run and asserts on
 * the text Run returns. The wait commands give the host time to act before quit.
 */
using System.Diagnostics;
using Xunit;

namespace MoreRewards.Tests;

// The host program as a process: the start command, with its own game folder.
public sealed class HostTests
{
    /// <summary>
    /// Host.dll is found by swapping the tests directory segment of this test's own output path for
    /// example. The game folder is the first argument and any options follow it.
    /// </summary>
    private static string Run(string folder, string commands, params string[] options)
    {
        var host = AppContext.BaseDirectory.Replace($"{Path.DirectorySeparatorChar}tests{Path.DirectorySeparatorChar}",
            $"{Path.DirectorySeparatorChar}example{Path.DirectorySeparatorChar}");
        var start = new ProcessStartInfo("dotnet", [Path.Combine(host, "Host.dll"), folder, .. options])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        // Closing standard input after the commands marks the end of the script. The whole output
        // is read before waiting, so the host cannot block on a full output pipe.
        process.StandardInput.Write(commands);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        // A host that is still running a minute after its output ended fails the test instead of
        // hanging it.
        Assert.True(process.WaitForExit(60_000));
        return output;
    }

    [Fact]
    public void The_start_loads_the_plugin_which_binds_its_settings_writes_the_default_rewards_file_and_logs_its_start()
    {
        // A fresh temporary folder has no config, so the host itself must create the settings
        // file, the default rewards file and the log.
        var folder = Directory.CreateTempSubdirectory("more-rewards-host-").FullName;
        Assert.Contains("More Rewards 0.12.2 started: on, interest off (the game's cap of 10)", Run(folder, "wait 0.5\nquit\n"));
        var settings = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "com.dev.survivallog.morerewards.cfg"));
        Assert.Contains("## How many rewards you can choose from at the end of a day", settings);
        Assert.Contains("[Shop]", settings);
        Assert.Contains("OptionCount = 3", settings);
        // The rewards file the host writes must match, as text, the rewards.default.json copied
        // beside the tests.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rewards.default.json")),
            File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "MoreRewards.Rewards.json")));
        Assert.Contains("started: on, interest off (the game's cap of 10)", File.ReadAllText(Path.Combine(folder, "BepInEx", "more-rewards.log")));
    }

    [Fact]
    public void Without_Wind_Power_the_wind_rewards_and_the_users_wind_rewards_stay_out()
    {
        var folder = Directory.CreateTempSubdirectory("more-rewards-host-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The user's file asks for 1404, a copy of 1071 that gives the mr:wind-power effect, and
        // also changes the cost of 1001.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "MoreRewards.Rewards.json"), """
            { "rewards": [ { "id": 1404, "copyFrom": 1071, "give": { "effect": "mr:wind-power", "fields": { "FloatValue0": 0.5 } } },
                           { "id": 1001, "cost": 2 } ] }
            """);
        var output = Run(folder, "wait 1.2\nquit\n");
        // Single fails unless exactly one output line reports the rewards file written. That line
        // must keep 1001 and leave out both the user's 1404 and 1301.
        var written = output.Split('\n').Single(line => line.Contains("rewards file: ") && line.Contains(" written"));
        Assert.Contains("1001", written);
        Assert.DoesNotContain("1404", written);
        Assert.DoesNotContain("1301", written);
    }

    [Fact]
    public void In_the_web_view_the_cards_get_lock_buttons_and_settings_and_the_rewards_tab_loads_and_saves()
    {
        // Without chromium at the path the web view launches, this fails with a plain message
        // instead of a browser launch error.
        Assert.True(File.Exists("/usr/bin/chromium"), "the web view needs Debian's chromium");
        // Each script line is one host command, and the waits let the page draw the day's cards
        // and react to each click before text reads it. The trailing empty line ends quit with a
        // newline.
        var output = Run(Directory.CreateTempSubdirectory("more-rewards-host-").FullName, """
            set Locks.MaxLocked 2
            day
            wait 3
            click .card[data-slot="0"] .mr-lock
            wait 1
            click .card[data-slot="1"] .mr-lock
            wait 2
            text #cards
            click .mr-settings
            wait 1
            text #mr-list
            text #mr-game
            click #mr-save
            wait 1.5
            text #mr-saved
            quit

            """);
        // Splitting on Unlock gives one more piece than there are occurrences, so the output holds
        // exactly two Unlock labels, one for each clicked lock.
        Assert.Equal(2, output.Split("Unlock").Length - 1);
        Assert.Contains("Locks · MaxLocked", output);
        Assert.Contains("1001\tSturdy Boots I", output);
        Assert.Contains("Saved. The changes apply now.", output);
    }
}
