/*
 * Holds the reward mod's decision rules. RewardKind reads a reward's effect script and the fields
 * it sets to pick a menu category. It then turns that category and a buff duration into a
 * RewardLife, which says how long the reward stays blocked. RewardLine follows need links both
 * ways to gather every reward connected to one id. The records at the end only carry edits and
 * carry no logic. Nothing here keeps state between calls, so the methods can be called in any
 * order.
 */
namespace MoreRewards.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

//How a reward's right to be picked again is measured: a number of seconds, with
//Permanent (negative) and OneTime (zero) as the two markers.
public readonly record struct RewardLife
{
    /// <summary>
    /// Negative seconds come only from this field, because the constructor is private and Timed
    /// maps anything not positive to OneTime.
    /// </summary>
    public static readonly RewardLife Permanent = new(-1);

    public static readonly RewardLife OneTime = new(0);

    private readonly int Raw;

    private RewardLife(int seconds) =>
        Raw = seconds;

    //Zero or less is one time.
    public static RewardLife Timed(int seconds) =>
        seconds > 0 ? new(seconds) : OneTime;

    public int Seconds => Raw;
    /// <summary>
    /// Both markers give false here, since Permanent holds -1 and OneTime holds 0; a default-valued
    /// RewardLife also holds 0 and so compares equal to OneTime.
    /// </summary>
    public bool IsTimed => Seconds > 0;
}

//What a reward changes, read from its effect script and the fields that script sets.
public static class RewardKind
{
    //A reward whose script is the bare stand-in runs no buff of its own: what it
    //does is the fields it sets. Telling them apart decides whether it is body,
    //speed or food.
    public const string DefaultScript = "Buff/Buff_Default";
    /// <summary>
    /// Life compares against this cut-off: a duration of 1 gives OneTime, 1.4 gives Timed(1), and
    /// 2.5 rounds to even, giving Timed(2).
    /// </summary>
    public const float Instant = 1f;
    const string SatietyField = "Satiety";
    const string SpeedField = "Speed";

    /// <summary>
    /// Matches by substring, so a name that contains Satiety or Speed anywhere counts.
    /// </summary>
    public static bool IsTellingField(string name) =>
        name.Contains(SatietyField) || name.Contains(SpeedField);

    //How a reward is grouped in MR's menu — lines.lua's categories, first match
    //wins. An unmatched reward is the body's.
    static readonly (string Category, Regex When)[] Categories =
    {
        ("recipes", new("UnlockCraftRecipe")),
        ("airdrops", new("AddItemToBag")),
        ("traps", new("Trap")),
        ("farming", new("Plant|Flower|Seed|Vase|Ivy|Harvest|Soil")),
        ("cooking", new("Cook|Perfect")),
        ("power", new("Power|Generator|Solar|Fuel")),
        ("trade", new("Stranger|Trade|Discount|Loan|Savings|Wish")),
        ("skills", new("Exp|Proficiency")),
        ("defense", new("Tower|Defense|Shield|Bite")),
        ("storage", new("Storage|Shelf|Fridge|Grid|Burden")),
        ("crafting", new("Production|Repair|305510")),
        ("food", new("Food|Satiety|Nutrition|Eat|Metabolism|Stomach|Corrosion|Endurance|Process_Adapt|Deep_Sleep|Tired")),
    };

    public static string Category(string script, params IEnumerable<string> setFields)
    {
        // Only this exact script takes the field path, where satiety is checked before speed, so a
        // reward setting both is food.
        if (script == DefaultScript)
        {
            // Listed once so the two Any checks don't enumerate the caller's sequence twice.
            var fields = setFields.ToList();
            return fields.Any(field => field.Contains(SatietyField)) ? "food"
                : fields.Any(field => field.Contains(SpeedField)) ? "speed"
                : "body";
        }

        // With no match, FirstOrDefault gives a default tuple whose Category is null, which
        // becomes body; a script containing both Trap and Seed is traps, since traps is listed
        // first.
        return Categories.FirstOrDefault(entry => entry.When.IsMatch(script))
            .Category ?? "body";
    }

    //How long a reward is remembered for: a buff that acts for at most a second is
    //the same "once" as a reward that acts for none. Only a reward that set no
    //buffs lasts the run; an airdrop is always once.
    public static RewardLife Life(string category, float? buffDuring) =>
        category == "airdrops" ? RewardLife.OneTime
        : buffDuring is null or < 0f ? RewardLife.Permanent
        : buffDuring switch
        {
            //A value of at most Instant is no time at all.
            > Instant => RewardLife.Timed((int)Math.Round((double)buffDuring)),
            _ => RewardLife.OneTime,
        };
}

//Connected sets of rewards: every reward linked to the given one by a need, in
//either direction. The set is the transitive closure, not the edges.
public static class RewardLine
{
    /// <summary>
    /// With needs {5:[3], 3:[1]}, Of(1) returns {1,3,5}; an id with no links returns just itself.
    /// </summary>
    public static IReadOnlyCollection<int> Of(
        int id, IReadOnlyDictionary<int, IReadOnlyList<int>> needs)
    {
        // Rebuilt from the whole needs map on every call, so the cost grows with all edges, not
        // only the line's.
        var links = new Dictionary<int, List<int>>();

        foreach (var (reward, wants) in needs)
        {
            foreach (var want in wants)
            {
                Link(links, reward, want);
                // The reverse edge lets the walk climb from a needed reward back to the rewards
                // that need it.
                Link(links, want, reward);
            }
        }

        // The start id is in the set before the walk, so a cycle back to it never pushes it again.
        var line = new HashSet<int> { id };
        var pending = new Stack<int>();

        pending.Push(id);

        while (pending.Count > 0)
        {
            var current = pending.Pop();

            if (links.TryGetValue(current, out var next))
            {
                foreach (var reward in next)
                {
                    // Add is false for ids already seen, which stops cycles and repeated neighbour
                    // entries from being walked twice.
                    if (line.Add(reward))
                    {
                        pending.Push(reward);
                    }
                }
            }
        }

        return line;
    }

    private static void Link(Dictionary<int, List<int>> links, int from, int to)
    {
        if (!links.TryGetValue(from, out var neighbours))
        {
            // Creates the neighbour list the first time a key is linked.
            links[from] = neighbours = new();
        }

        neighbours.Add(to);
    }
}

//What one artefact wants changed, and what the rows differ in.
public sealed record RowEdit(
    Table Table,
    int Id,
    int? CopyFrom,
    IReadOnlyList<FieldSet> Fields);

public sealed record PoolEdit(int Pool, int Reward, int Weight);
/// <summary>
/// Pools and amounts are separate lists, and nothing here checks that their lengths agree.
/// </summary>
public sealed record DayEdit(int Day, IReadOnlyList<int> Pools, IReadOnlyList<int> Amounts);

//Text by key, in English and Chinese.
public sealed record TextEntry(string Key, string En, string Zh);

//An outcome by its effect's name rather than a number.
public sealed record MrGrant(
    string Effect,
    int RewardId,
    IReadOnlyList<FieldSet> Fields);

public sealed record Companion(int LevelBuff, IReadOnlyList<int> Buffs);
