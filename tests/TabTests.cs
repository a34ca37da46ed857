/*
 * Drives the Rewards tab end to end through the shared plugin fixture. It posts messages to the
 * page inbox, steps a frame, and inspects the scripts the plugin sends back to the recording view.
 * Each test starts a new run, and disposal detaches the view and saves an empty rewards file, so
 * the next test begins from the same state.
 */
using BepInEx;
using ExiledToolkit.Web;
using Xunit;

namespace MoreRewards.Tests;

// The Rewards tab, as its script posts into the toolkit's inbox.
[Collection("plugin")]
public sealed class TabTests : IDisposable
{
    private readonly PluginRun run;
    /// <summary>
    /// Records the scripts sent to the view; Last picks the latest one for a named call.
    /// </summary>
    private readonly SentScripts sent = new("__slmrRewards");
    private static string File => Path.Combine(Paths.ConfigPath, "MoreRewards.Rewards.json");

    public TabTests(PluginRun run)
    {
        this.run = run;
        run.NewRun();
        WebUi.View = sent;
    }

    public void Dispose()
    {
        WebUi.View = null;
        run.SaveRewards("""{ "rewards": [] }""");
    }

    private void Post(string verb)
    {
        PageInbox.Post("slmod|morerewards|rewards|" + verb);
        // A frame is stepped so the posted message is handled before the test checks what was
        // sent.
        UnityEngine.Frames.Step();
    }

    [Fact]
    public void Load_sends_the_games_rewards_the_file_and_its_problems()
    {
        Post("load");
        var data = sent.Last("data");
        Assert.Contains("\"game\":[{\"id\":1001,\"available\":1,", data);
        // The data is unescaped first so the Chinese name can be matched as written.
        Assert.Contains("\"name\":{\"en\":\"Sturdy Boots III\",\"zh\":\"结实靴子 III\"}", System.Text.RegularExpressions.Regex.Unescape(data));
        Assert.Contains("\"file\":{\"rewards\":[]", data);
    }

    [Fact]
    public void Saving_a_valid_file_writes_it_indented_keeps_a_bak_and_applies_it_at_once()
    {
        var old = System.IO.File.ReadAllText(File);
        Post("""save|{"rewards":[{"id":1501,"copyFrom":1041,"cost":2,"pools":{"1":500},"name":"Nail Traps"}]}""");
        Assert.Contains("\n  \"rewards\": [", System.IO.File.ReadAllText(File));
        Assert.Equal(old, System.IO.File.ReadAllText(File + ".bak"));
        Assert.Contains("window.__slmrRewards.saved(true,\"Saved. The changes apply now.\")", sent.Last("saved"));
        // Waiting and then ending a day lets the applied file reach the cards, where the new id
        // 1501 must show up.
        run.Wait();
        run.World.EndDay();
        Assert.Contains(1501, run.Cards);
    }

    [Fact]
    public void A_file_with_problems_is_refused_and_left_as_it_was()
    {
        var old = System.IO.File.ReadAllText(File);
        var log = run.LogOf(() => Post("""save|{"rewards":[{"id":1501,"cost":"two"}]}"""));
        Assert.Contains("rewards tab save refused: reward #1 was skipped: \"cost\" must be a whole number", log);
        Assert.Contains("saved(false,\"Not saved: reward #1 was skipped", sent.Last("saved"));
        Assert.Equal(old, System.IO.File.ReadAllText(File));
    }

    [Fact]
    public void ExtraRewards_refreshes_the_built_in_list_and_a_missing_script_is_put_back()
    {
        // The setting is on only inside the using, and once it is restored the built-in extra ids
        // are empty again.
        using (run.Set("Rewards", "ExtraRewards", true))
            Assert.Contains("\"extraIds\":[1004,1032,1201", sent.Last("builtIn"));
        Assert.Contains("\"extraIds\":[]", sent.Last("builtIn"));
        // The noscript verb makes the plugin reinstall its tab script, which brings back both the
        // editor and the tab object.
        Assert.Contains("installed MoreRewards.rewards-tab.js", run.LogOf(() => Post("noscript")));
        Assert.Contains(sent.Scripts, script => script.Contains("window.ExiledToolkit.editor = {"));
        Assert.Contains(sent.Scripts, script => script.Contains("window.__slmrRewards = {"));
    }
}
