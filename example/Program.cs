// The host program: does the host's part for the plug-in (the mod loader, the engine's frames, the
// game) and reads typed commands. Usage: Host [GAME_FOLDER] [--wind]
using System.Collections.Concurrent;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit.Web;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using MoreRewards;
using UnityEngine;

// The first argument that does not start with "--" names the game folder; with no such argument,
// "game" is used.
var folder = args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? "game";
Paths.SetGameRoot(folder);
// With --wind, the wind type is registered under its id before the plug-in is loaded below, and
// State reports the wind multiplier only under the same flag.
if (args.Contains("--wind")) IL2CPPChainloader.Instance.AddLoaded("com.dev.survivallog.windpower", typeof(WindPower.WindBoosts));
var config = ConfigManager.Load(Path.Combine(AppContext.BaseDirectory, "game-data.json"));
// A talent missing from config passes "" to GetLocalText, and a null result from it falls back to
// the id's text, so every owned id prints something.
string Name(int id) => ConstantTextTools.GetLocalText(config.Get_Config_Talent(id)?.Name ?? "") ?? id.ToString();
// Runs each time the card list is built, printing each card as "[slot] id name (cost)" with its
// bought and pinned flags.
Reducer_Web_RogueSelect.Built += state => Console.WriteLine("cards: " + string.Join(" | ", state.List
    .Select(card => $"[{card.Slot}] {card.Id.Value} {card.Name} ({card.Cost})"
        + (card.Bought.Value ? " bought" : "") + (card.Pinned.Value ? " pinned" : ""))));
Ac_PopText_AddPopText.Shown += text => Console.WriteLine("popup: " + text);

// When chromium is missing, view stays null, so the click, text, type and shot cases fail their
// when guards and fall to the default help line.
var view = WebView.IsInstalled ? await WebView.OpenAsync() : null;
Console.WriteLine(view is null ? "no web view: chromium is not installed" : "the web view is open");
var plugin = IL2CPPChainloader.Instance.Load<Plugin>();
// The run starts with character 1 and 20 points, and results and planning are taken from this
// world for the rest of the program.
var world = BattleLogicWorld.Start(character: 1, points: 20);
var results = world._SurvivalResultsManager;
var planning = AgentTools.GetAgentComponent<SurvivalPlanningComponent>(world._AgentManager.GetLeadingRole());
Console.WriteLine($"game folder {Paths.GameRootPath}; a run started on day 1 with {results.GetSurvivalPoint()} survival points");

// Console lines reach the loop through this queue, so waiting for input never stops frames from
// stepping.
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    // When input ends, ReadLine returns null and "quit" is queued so the loop shuts down; the
    // background thread does not keep the process alive.
    for (string line; (line = Console.ReadLine()) is not null;) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

void State()
{
    Console.WriteLine($"day {world._GameTimeManager.GetDay()}, {results.GetSurvivalPoint()} survival points, refresh costs {GameKey.RefreshCost}, " +
        $"coin rate {AgentTools.GetAgentComponent<AttributeComponent>(world._AgentManager.GetLeadingRole()).Value(AttrName.Attr_Rate_Coin):P1}");
    Console.WriteLine("owned: " + string.Join(", ", planning._SaveCache_k__BackingField.Select(id => $"{id} {Name(id)}")));
    Console.WriteLine("buffs: " + string.Join(", ", AgentTools.GetAgentComponent<BuffComponent>(world._AgentManager.GetLeadingRole()).Buffs));
    Console.WriteLine("cards: " + string.Join(", ", State_Web_RogueSelect.Current.CachedSurvivalPlanIds) + $"; pinned {results._pinnedPlanId}");
    Console.WriteLine($"bag: {world._ItemManager.Bag.Count} items, {world._DropItemManager.Ground.Sum(drop => drop.Count)} on the ground; gold {world._AgentManager.GetLeadingRole().Gold}"
        + (args.Contains("--wind") ? $"; wind power x{WindPower.WindBoosts.Multiplier()}" : ""));
}

while (true)
{
    Frames.Step();
    // One frame is stepped, then a command is awaited for up to one frame's milliseconds; at 50
    // frames per second that would be 20 ms.
    if (!commands.TryTake(out var line, 1000 / Frames.PerSecond)) continue;
    // RemoveEmptyEntries keeps repeated spaces from making empty words, and a blank line is
    // skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "quit":
                // The web view is disposed before the top-level program returns.
                if (view is not null) await view.DisposeAsync();
                return;
            case "day":
                world.EndDay();
                Console.WriteLine($"interest paid: {results.LastInterest}");
                break;
            case "settle":
                results.SettleDailySurvivalPoints();
                Console.WriteLine($"interest paid: {results.LastInterest}");
                break;
            case "refresh": results.RefreshSurvivalPlans(); break;
            // A missing id throws IndexOutOfRangeException and a non-number throws
            // FormatException, and both are reported by the catch below.
            case "buy": Console.WriteLine(results.OnBuySurvivalPlan(int.Parse(words[1])) ? "bought" : "not bought"); break;
            case "pin": results.OnPinSurvivalPlan(int.Parse(words[1]), int.Parse(words[2])); break;
            case "set":
                // The key is split at the first dot only, so "A.B.C" gives section "A" and key
                // "B.C"; the value printed is read back after the set.
                var key = words[1].Split('.', 2);
                plugin.Config[key[0], key[1]].SetSerializedValue(words[2]);
                Console.WriteLine($"{words[1]} = {plugin.Config[key[0], key[1]].BoxedValue}");
                break;
            case "wait": Frames.RunFor(double.Parse(words[1])); break;
            case "state": State(); break;
            case "click" when view is not null:
                await view.Settled();
                // The selector is the raw line after "click ", so spaces inside it are kept,
                // unlike in words.
                await view.Page.ClickAsync(line[6..]);
                break;
            case "text" when view is not null:
                await view.Settled();
                Console.WriteLine(await view.Page.EvaluateFunctionAsync<string>(
                    "css => [...document.querySelectorAll(css)].map(node => node.innerText).join('\\n')", line[5..]));
                break;
            case "type" when view is not null:
                // The longest run of leading words that names an element is the CSS; the rest of the line is typed.
                await view.Settled();
                // Prefixes are tried from the last space backwards: for "#form input hello world",
                // "#form input hello" is tried first, then "#form input", which types "hello
                // world"; selectors that throw are skipped.
                Console.WriteLine(await view.Page.EvaluateFunctionAsync<string>("""
                    line => {
                      for (let end = line.lastIndexOf(' '); end > 0; end = line.lastIndexOf(' ', end - 1)) {
                        let field = null;
                        try { field = document.querySelector(line.slice(0, end)); } catch { }
                        if (!field) continue;
                        field.value = line.slice(end + 1);
                        for (const name of ['input', 'change']) field.dispatchEvent(new Event(name, { bubbles: true }));
                        return 'typed into ' + line.slice(0, end);
                      }
                      return 'no field matches ' + line;
                    }
                    """, line[5..]));
                break;
            case "shot" when view is not null:
                await view.Settled();
                await view.Page.ScreenshotAsync(words[1], new PuppeteerSharp.ScreenshotOptions { FullPage = true });
                Console.WriteLine("saved " + words[1]);
                break;
            // The click, text, type and shot cases also land here when no web view is open.
            default: Console.WriteLine("commands: day, refresh, buy ID, pin ID SLOT, settle, set Section.Key VALUE, wait SECONDS, state, click CSS, type CSS TEXT, text CSS, shot FILE.png, quit"); break;
        }
    }
    catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or KeyNotFoundException or PuppeteerSharp.PuppeteerException)
    {
        // Only these exception types are caught, and the loop goes on after the message; any other
        // exception ends the program.
        Console.WriteLine($"{line}: {ex.Message}");
    }
}
