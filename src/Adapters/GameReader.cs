/*
 * Builds a read-only snapshot of the game's reward configuration. Reward rows are grouped into
 * level chains, and pools, draw days, characters, effect templates and item icons are gathered
 * around them. Read is the only entry point. It keeps the reward rows the caller's isMade test
 * rejects, links each level to the next through the condition that requires it, then calls the
 * private helpers for chain-wide rules and for each level's text, effect and pools. Every helper
 * takes the same config dictionaries and language maps, so the result reflects the tables as they
 * stand when Read runs.
 */
using GameCore.HotUpdate;
using System.Linq;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// <summary>
/// Turns the configuration into a <see cref="MoreRewards.Core.GameSnapshot"/>.
/// </summary>
internal static class GameReader
{
    /// <summary>
    /// Templates keeps only effects whose script name starts with this, compared ordinally.
    /// </summary>
    private const string ScriptPrefix = "Buff/";

    /// <summary>
    /// Condition columns this module changes rather than reports.
    /// </summary>
    private static readonly HashSet<string> EditedNeeds = new(StringComparer.Ordinal)
    {
        "ID", "Source", "TalentNeed", "NeedFurnitureObtainable", "SurvivalToDay"
    };

    /// <summary>
    /// A snapshot of the configuration, leaving out what this mod made.
    /// </summary>
    public static GameSnapshot Read(ConfigManager config, CustomCache cache, Func<Table, int, bool> isMade)
    {
        var buffs      = config._Config_Buff_Dict;
        var effects    = config._Config_Effect_Dict;
        var conditions = config._Config_ConditionSet_Dict;
        var english    = cache._EnglishLanguageMap_k__BackingField;
        var chinese    = cache._ChineseLanguageMap_k__BackingField;
        // Keyed by reward ID, so Next can probe a level's successor by adding one. Rows that are
        // null, of another type or made by this mod never enter it.
        var rewards    = new Dictionary<int, Config_Talent>(); // Type == 2
        foreach (var row in config._Config_Talent_Dict.Values)
            if (row is not null && row._Type_k__BackingField == RewardCatalog.PlanType && !isMade(Table.Reward, row._ID_k__BackingField))
                rewards[row._ID_k__BackingField] = row;      // one this mod did not make

        // Returns 0 when there is no next level. For example, rows 100 and 101 with 101's
        // TalentNeed listing 100 give Next(100) = 101, and Next(101) = 0 unless a row 102 needs
        // 101. Because a successor is always a higher ID, a chain can never loop.
        int Next(int id) =>                                  // the next level up, which needs this one
            rewards.TryGetValue(id + 1, out var up) && Needs(up, conditions).Contains(id) ? id + 1 : 0;

        // Maps each reward level ID to the pools it appears in, and fills poolIds with every pool
        // that has an ID list, in table order.
        var pools   = PoolsOf(config, out var poolIds);
        var templates = Templates(effects, isMade);   // its events, leaving out ours
        // Closes over the lookups so a chain's rows can be mapped with levels.Select(level).
        var level   = (Config_Talent row) => Level(row, buffs, effects, english, chinese, pools);
        // Every ID that is some other level's successor. These are later levels, never chain
        // heads, so only IDs outside this set start a chain. Chains are taken in ascending ID
        // order so the result order is stable.
        var tiers   = new HashSet<int>(rewards.Keys.Select(Next).Where(id => id != 0));
        var result  = new List<GameReward>();
        foreach (var id in rewards.Keys.Where(id => !tiers.Contains(id)).OrderBy(id => id))
        {
            var levels = new List<Config_Talent>();
            var next   = id;
            // A chain stops at its end or after 10 levels. An 11th level is still in tiers, so it
            // is dropped rather than starting a chain of its own.
            while (next != 0 && levels.Count < RewardEntry.MaxLevels)
            {
                levels.Add(rewards[next]);                   // the whole of its chain, this one the weakest
                next = Next(next);
            }
            // Chain-wide fields are read from the first level only, even when later levels carry
            // other values.
            var head = levels[0];
            result.Add(new GameReward(
                id,
                head._Available_k__BackingField,             // Available
                head._WebIcon_k__BackingField ?? "",         // WebIcon
                head._Icon_k__BackingField ?? "",            // Icon
                Needs(head, conditions),                     // TalentNeed  (only on the first level)
                Furniture(head, conditions),                 // NeedFurnitureObtainable
                Rules(head, buffs, conditions),              // IsReget / EndlessMode / buff cap / SurvivalToDay
                levels.Select(level).ToList()));
        }
        // Item icons, characters, days and pool sizes are read whole, without the isMade filter.
        return new GameSnapshot(result, templates, ItemIcons(config), poolIds, Characters(config, english, chinese),
            Days(config._Config_DailyRandom_Dict), PoolSizes(config));
    }

    /// <summary>
    /// Everything beyond a reward's level-1 row that still applies to all of its levels.
    /// </summary>
    private static GameRules Rules(Config_Talent row, Il2CppSystem.Collections.Generic.Dictionary<int, Config_Buff> buffs,
        Il2CppSystem.Collections.Generic.Dictionary<int, Config_ConditionSet> conditions)
    {
        var buffId    = row._BuffID_k__BackingField;
        // Null when the row has no condition set or points at a missing one, which makes
        // SurvivalToDay 0 and the described fields empty.
        var condition = Condition(row, conditions);
        // The buff cap is 0 when the row has no buff, the buff ID is missing from the table or the
        // buff row is null.
        return new GameRules(
            row._IsReget_k__BackingField,                    // reoffer it once it's taken
            row._EndlessMode_k__BackingField,
            Ints(row._PlayerSelectId_k__BackingField),       // the characters that may take it
            buffId == 0 || !buffs.ContainsKey(buffId) ? 0 : buffs[buffId]?._MaxLayerCount_k__BackingField ?? 0,
            condition?._SurvivalToDay_k__BackingField ?? 0,
            condition is null ? [] : RowFields.Describe(condition, EditedNeeds));
    }

    /// <summary>
    /// Every character a reward may be limited to, with its name.
    /// </summary>
    private static List<GameCharacter> Characters(ConfigManager config,
        Il2CppSystem.Collections.Generic.Dictionary<string, string> english,
        Il2CppSystem.Collections.Generic.Dictionary<string, string> chinese)
    {
        var result = new List<GameCharacter>();
        var selects = config._Config_PlayerSelect_Dict;
        // A missing character table yields an empty list. Null rows are skipped below.
        if (selects is null) return result;

        foreach (var select in selects.Values)
            if (select is not null)
                result.Add(new GameCharacter(select._ID_k__BackingField, Text(english, chinese, select._Name_k__BackingField, select._Name_Local_k__BackingField)));
        return result;
    }

    /// <summary>
    /// The days reward offers are drawn on, each with its pools and how many levels each supplies.
    /// </summary>
    public static List<DayEntry> Days(Il2CppSystem.Collections.Generic.Dictionary<int, Config_DailyRandom> table)
    {
        var result = new List<DayEntry>();
        if (table is null) return result;

        foreach (var row in table.Values)
        {
            if (row is null) continue;
            // Pools and amounts are paired by position. RandomPlanID [5, 6] with RandomAmount [2]
            // gives (5, 2) and (6, 0); extra amounts past the pool list are ignored.
            var pools   = Ints(row._RandomPlanID_k__BackingField);
            var amounts = Ints(row._RandomAmount_k__BackingField);
            result.Add(new DayEntry(row._Day_k__BackingField,
                pools.Select((pool, i) => new DayPool(pool, i < amounts.Count ? amounts[i] : 0)).ToList()));
        }
        return result;
    }

    private static GameRewardLevel Level(Config_Talent row, Il2CppSystem.Collections.Generic.Dictionary<int, Config_Buff> buffs, Il2CppSystem.Collections.Generic.Dictionary<int, Config_Effect> effects,
        Il2CppSystem.Collections.Generic.Dictionary<string, string> english, Il2CppSystem.Collections.Generic.Dictionary<string, string> chinese, Dictionary<int, List<PoolEntry>> pools)
    {
        var buffId   = row._BuffID_k__BackingField;
        // The effect is reached through the level's buff. A zero or missing ID at either step
        // leaves the level with an empty script name and no effect fields.
        var effectId = buffId == 0 || !buffs.ContainsKey(buffId) ? 0 : buffs[buffId]?._EffectConfigId_k__BackingField ?? 0;
        var effect   = effectId == 0 || !effects.ContainsKey(effectId) ? null : effects[effectId];
        // A level that sits in no pool gets an empty pool list.
        return new GameRewardLevel(
            row._ID_k__BackingField,
            row._LvUpCost_k__BackingField,
            Text(english, chinese, row._Name_k__BackingField, row._Name_Local_k__BackingField),
            Text(english, chinese, row._Dec_k__BackingField, row._Dec_Local_k__BackingField),
            effect?._ConfigName_k__BackingField ?? "",
            effect is null ? [] : RowFields.ReadAll(effect),
            pools.TryGetValue(row._ID_k__BackingField, out var used) ? used : []);
    }

    /// <summary>
    /// Every reward pool and how much weight each piece carries within it.
    /// </summary>
    private static Dictionary<int, List<PoolEntry>> PoolsOf(ConfigManager config, out List<int> poolIds)
    {
        var pools  = new Dictionary<int, List<PoolEntry>>();
        poolIds    = [];
        foreach (var group in config._Config_RandomGroup_Dict.Values)
        {
            // Read through null-conditionals because the group itself may be null; that case is
            // skipped on the next line.
            var ids    = group?._IdList_k__BackingField;
            var counts = group?._CountList_k__BackingField;
            // A group without an ID list is left out of poolIds here, yet PoolSizes still records
            // it with size 0.
            if (group is null || ids is null) continue;
            poolIds.Add(group._ID_k__BackingField);
            // A level listed twice in one group gets two entries. A count list that is missing or
            // shorter than the ID list gives the uncounted positions a count of 1.
            for (var i = 0; i < ids.Count; i++)   // each level with its count, 1 when none is listed
            {
                if (!pools.TryGetValue(ids[i], out var used)) pools[ids[i]] = used = [];
                used.Add(new PoolEntry(group._ID_k__BackingField, counts is not null && i < counts.Count ? counts[i] : 1));
            }
        }
        return pools;
    }

    /// <summary>
    /// How many reward levels each pool holds.
    /// </summary>
    private static Dictionary<int, int> PoolSizes(ConfigManager config)
    {
        var sizes = new Dictionary<int, int>();
        foreach (var group in config._Config_RandomGroup_Dict.Values)
            if (group is not null) sizes[group._ID_k__BackingField] = group._IdList_k__BackingField?.Count ?? 0;
        return sizes;
    }

    /// <remarks>
    /// Keyed by each effect's script name; of several rows with one name, the lowest ID is kept.
    /// </remarks>
    private static Dictionary<string, IReadOnlyList<FieldSet>> Templates(Il2CppSystem.Collections.Generic.Dictionary<int, Config_Effect> effects, Func<Table, int, bool> isMade)
    {
        var choices = new Dictionary<string, Config_Effect>(StringComparer.Ordinal); // event -> its lowest-ID row
        foreach (var effect in effects.Values)
        {
            var name = effect?._ConfigName_k__BackingField;
            if (effect is null || name is null || !name.StartsWith(ScriptPrefix, StringComparison.Ordinal)) continue;
            if (isMade(Table.Effect, effect._ID_k__BackingField)) continue;   // a row this mod made is left out
            // The lowest ID wins whatever order the table enumerates in. For rows 40 and 12 with
            // the same name, 12 is kept.
            if (!choices.TryGetValue(name, out var held) || effect._ID_k__BackingField < held._ID_k__BackingField)
                choices[name] = effect;
        }
        // Fields are read only for the chosen rows, not for every duplicate.
        return choices.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<FieldSet>)RowFields.ReadAll(pair.Value), StringComparer.Ordinal);
    }

    private static IReadOnlyList<int> Needs(Config_Talent row, Il2CppSystem.Collections.Generic.Dictionary<int, Config_ConditionSet> conditions)
        => Ints(Condition(row, conditions)?._TalentNeed_k__BackingField);

    private static IReadOnlyList<int> Furniture(Config_Talent row, Il2CppSystem.Collections.Generic.Dictionary<int, Config_ConditionSet> conditions)
        => Ints(Condition(row, conditions)?._NeedFurnitureObtainable_k__BackingField);

    private static Config_ConditionSet? Condition(Config_Talent row, Il2CppSystem.Collections.Generic.Dictionary<int, Config_ConditionSet> conditions)
    {
        var id = row._ConditionSetId_k__BackingField;
        // An ID of 0 means no condition set. An ID absent from the table is treated the same, so
        // Needs and Furniture then return empty lists.
        return id == 0 || !conditions.ContainsKey(id) ? null : conditions[id];
    }

    private static IReadOnlyList<int> Ints(Il2CppSystem.Collections.Generic.List<int>? list)
    {
        var result = new List<int>();
        // Callers always receive a list, empty for a null input.
        if (list is null) return result;
        for (var i = 0; i < list.Count; i++) result.Add(list[i]);  // via the list's own indexer, clear of its conversion
        return result;
    }

    /// <summary>
    /// Each item's picture, one entry apiece.
    /// </summary>
    private static List<GameIcon> ItemIcons(ConfigManager config)
    {
        var icons = new List<GameIcon>();
        var items = config._Config_Item_Dict;
        if (items is null) return icons;
        foreach (var item in items.Values)
            if (item is not null && !string.IsNullOrEmpty(item.WebIcon))
                icons.Add(new GameIcon(item.WebIcon, item.Icon ?? ""));
        return icons;
    }
    /// <summary>
    /// One name as it reads in English and in Chinese.
    /// </summary>
    private static LocalText Text(Il2CppSystem.Collections.Generic.Dictionary<string, string>? english, Il2CppSystem.Collections.Generic.Dictionary<string, string>? chinese, string? key, string? local)
    {
        // With no key there is nothing to look up. English is empty and Chinese is the row's own
        // local column, or empty.
        if (string.IsNullOrEmpty(key)) return new LocalText("", local ?? "");
        var en = english is not null && english.ContainsKey(key) ? english[key] : key;   // English falls back to itself
        // A key found in neither map with local "x" gives ("key", "x"). With local empty it gives
        // ("key", "key").
        var zh = chinese is not null && chinese.ContainsKey(key)
            ? chinese[key]
            : !string.IsNullOrEmpty(local) ? local! : en;                                // Chinese to its own column
        return new LocalText(en, zh);
    }
}
