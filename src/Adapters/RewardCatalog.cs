/*
 * Builds a table of blessing rows from the game's talent config in frame-sized slices, then
 * answers shop, price, prerequisite and effect-lifetime questions from it. Tick drives the build:
 * about once a second it checks that a run is under way and the talent dictionary exists, then
 * starts the sliced build, and while a build is running it continues it every frame. The cache key
 * is made of the talent and language map handles plus an edit count, so a replaced table, a new
 * language map or a counted edit gives a new key. ShopSteps waits on the same build as an iterator
 * and then yields once per row. ShopCheck and Lives read single talents straight from the config
 * when no finished table is available.
 */
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime.InteropTypes;
using MoreRewards.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MoreRewards.Adapters;

// The whole talent table, read once after the catalog is in and then asked by id.
internal sealed class RewardCatalog(FrameBudget budget, Func<int> edits)
{
    internal const int PlanType = 2; // a blessing

    public void Tick(float now)
    {
        // A build in progress is continued every frame and bypasses the once-a-second check below.
        if (_plans.IsBuilding)
        {
            // The budget is started with the current time before each slice, and IsSpent is what
            // the build checks to end the slice.
            budget.Start(now);
            _plans.Continue(budget.IsSpent);
            return;
        }

        if (now < _nextLookAt)
        {
            return;
        }

        // Example: a check at 0.3 sets the next check no earlier than 1.3.
        _nextLookAt = now + LookSeconds;
        // A new build starts only during a run, with the config loaded, and when no finished table
        // exists for the current key.
        if (RunGame.Results() is not null
            && Key() is { } key
            && _plans.Ready(key) is null)
        {
            budget.Start(now);
            _plans.Advance(key, budget.IsSpent);
        }
    }

    /// <summary>
    /// Without a loaded talent dictionary this is the empty table's id list.
    /// </summary>
    public IReadOnlyList<int> PlanIds() => Table().Ids;

    /// <summary>
    /// The caller drives this iterator step by step. False means the table is still being built,
    /// and true means one row was handled, whether it was added or hidden.
    /// </summary>
    public IEnumerable<bool> ShopSteps(SurvivalPlanningComponent planning, int day, ScreenSettings settings,
        RunBook book, Language language, ShopJson json)
    {
        PlanTable table;
        while (true)
        {
            // Without a loaded talent dictionary the shop lists nothing instead of waiting.
            if (Key() is not { } key)
            {
                table = PlanTable.Empty;
                break;
            }

            // Each pass feeds the build one budgeted slice. A non-null result means the table for
            // this key is complete.
            if (_plans.Advance(key, budget.IsSpent) is { } done)
            {
                table = done;
                break;
            }

            yield return false;
        }

        // The discount, tally and character are read once, so every row is judged against the same
        // values.
        var discount = LeadingRole.GetSettlementBuyDiscountRatio();
        var tally = book.Shop(day, settings.ShopReset);
        var character = ConfigManager.GetCurrentPlayerSelectId();
        foreach (var row in table.Rows)
        {
            var facts = Facts(row, planning, book, character);
            var blocker = Blocker.Why(facts, day, language, settings.ShopLocked);
            // Hidden rows still yield true, so every row counts as one step.
            if (blocker is not null && settings.ShopHidesUnavailable)
            {
                yield return true;
                continue;
            }

            // Missing prerequisites count only when nothing else blocks the row, so a blocked row
            // is never also marked as missing its chain.
            var missing = blocker is null && facts.MissingNeeds.Count > 0;
            var cost = ShopPrice.CardCost(row.LvUpCost, discount);
            json.Add(new ShopRow(row.Id, row.Name, row.Desc, row.Icon, cost,
                ShopPrice.Of(cost, settings, tally.Buys, missing), blocker, row.Life,
                row.Category, missing));
            yield return true;
        }
    }

    /// <summary>
    /// Judges a single blessing without waiting for the build. Null means the id is neither in the
    /// built table nor a blessing talent.
    /// </summary>
    public (string? Block, int Base, bool Wider)? ShopCheck(int id,
        SurvivalPlanningComponent planning, int day, ScreenSettings settings, RunBook book, Language language)
    {
        if (PlanRowOf(id) is not { } row)
        {
            return null;
        }

        var facts = Facts(row, planning, book, ConfigManager.GetCurrentPlayerSelectId());
        var why = Blocker.Why(facts, day, language, settings.ShopLocked);
        var cost = ShopPrice.CardCost(row.LvUpCost, LeadingRole.GetSettlementBuyDiscountRatio());
        return (why, cost, why is null && facts.MissingNeeds.Count > 0);
    }

    // As much of the table as is built yet; the rest is read straight from the talent config.
    public IReadOnlyDictionary<int, RewardLife> Lives(IEnumerable<int> ids)
    {
        var table = Built();
        var lives = new Dictionary<int, RewardLife>();
        foreach (var id in ids)
        {
            if (table is not null && table.ById.TryGetValue(id, out var row))
            {
                lives[id] = row.Life;
            }
            else if (Talent(id) is { } talent)
            {
                // Talents outside the built table, non-blessings included, still get a lifetime
                // from their buff.
                lives[id] = Kind(talent).Life;
            }
        }

        return lives;
    }

    public IReadOnlyCollection<int> LineOf(int id) => RewardLine.Of(id, Table().NeedsById);

    public string NameOf(int id) => Talent(id) is { } talent ? Text(talent.Name) : id.ToString();

    private PlanTable Table() => Key() is { } key ? _plans.Get(key) : PlanTable.Empty;

    private PlanTable? Built() => Key() is { } key ? _plans.Ready(key) : null;

    // What the table means for one blessing: the built row if there is one, else a fresh read
    // when the talent is a blessing.
    private PlanRow? PlanRowOf(int id)
    {
        if (Built() is { } table && table.ById.TryGetValue(id, out var built))
        {
            return built;
        }

        // Unlike the build, this fresh read does not skip unavailable or unnamed talents.
        // Unavailability then reaches the caller through Facts.
        return Talent(id) is { Type: PlanType } talent ? Read(talent) : null;
    }

    // The whole talent table is the cache's identity: the table and language map handles plus
    // the edit count.
    private TableKey? Key()
    {
        var configs = Configs();
        if (configs?._Config_Talent_Dict is not { } talents)
        {
            return null;
        }

        var language = configs._customCache_k__BackingField?._LanguageMap_k__BackingField;
        // A missing language map goes into the key as 0, so loading a map later changes the key.
        return new TableKey(talents.Pointer, language?.Pointer ?? 0,
            edits());
    }

    private static RewardFacts Facts(PlanRow row, SurvivalPlanningComponent planning, RunBook book, int character)
    {
        // An empty character list lets any character take the blessing. Otherwise a character not
        // on the list gets the list's names as the restriction.
        var capped = row.Characters.Count > 0 && !row.Characters.Contains(character);
        return new RewardFacts(row.IsAvailable, book.IsBanned(row.Id), planning.HasActivated(row.Id),
            row.IsReget, GameKey.IsRowBlockedInDemoTwo(row.DemoTwoMode) || GameKey.IsRowBlockedInEndless(row.EndlessMode),
            capped ? row.CharacterNames : [], Missing(row, planning), row.FromDay, planning.IsValidTalentId(row.Id, false));
    }

    private static IReadOnlyList<string> Missing(PlanRow row, SurvivalPlanningComponent planning)
    {
        // The list is created only once a need is found missing. NeedNames is built alongside
        // Needs in Read, so index i names the same talent.
        List<string>? missing = null;
        for (var i = 0; i < row.Needs.Count; i++)
        {
            if (!planning.HasActivated(row.Needs[i]))
            {
                (missing ??= []).Add(row.NeedNames[i]);
            }
        }

        return missing ?? [];
    }

    private static PlanRow Read(Config_Talent talent)
    {
        // Ids copies the game's lists into managed lists, and it returns an empty list when the
        // source is null.
        var characters = Ids(talent.PlayerSelectId);
        var condition = Condition(talent);
        var needs = Ids(condition?.TalentNeed);
        var (category, life) = Kind(talent);
        return new PlanRow(talent.ID, Text(talent.Name), Text(talent.Dec), talent.WebIcon ?? "", talent.LvUpCost,
            talent.Available != 0, talent.IsReget, talent.DemoTwoMode, talent.EndlessMode, characters,
            characters.Select(CharacterName).ToList(), needs, needs.Select(NameOfTalent).ToList(),
            condition?.SurvivalToDay ?? 0, category, life);
    }

    private static string NameOfTalent(int id) => Talent(id) is { } talent ? Text(talent.Name) : id.ToString();

    // The buff behind a blessing names its effect; the default effect type is plain, so the change
    // is read off the fields it sets.
    private static (string Category, RewardLife Life) Kind(Config_Talent talent)
    {
        var buff = Buff(talent);
        var effect = buff is not null ? Effect(buff) : null;
        // When there is no effect, the default type name is used and no fields are inspected.
        var typeName = effect?.ConfigName ?? RewardKind.DefaultScript;
        // Fields are gathered only for the default type. Every other type is categorised by its
        // name alone.
        var set = typeName == RewardKind.DefaultScript && effect is not null ? SetFields(effect) : [];
        var category = RewardKind.Category(typeName, set);
        return (category, RewardKind.Life(category, buff?.BuffDuring));
    }

    private static Config_ConditionSet? Condition(Config_Talent talent)
    {
        // A condition set id of zero or below means the talent has no conditions.
        if (talent.ConditionSetId <= 0 || Configs()?._Config_ConditionSet_Dict is not { } conditions)
        {
            return null;
        }

        return conditions.TryGetValue(talent.ConditionSetId, out var condition) ? condition : null;
    }

    private static Config_Buff? Buff(Config_Talent talent)
    {
        var buffs = Configs()?._Config_Buff_Dict;
        return buffs is not null && buffs.TryGetValue(talent.BuffID, out var buff) ? buff : null;
    }

    private static Config_Effect? Effect(Config_Buff buff)
    {
        var effects = Configs()?._Config_Effect_Dict;
        return effects is not null && effects.TryGetValue(buff.EffectConfigId, out var effect) ? effect : null;
    }

    private static IEnumerable<string> SetFields(Config_Effect effect)
    {
        var names = new List<string>();
        foreach (var property in TellingFields())
        {
            if (IsSet(property, effect))
            {
                names.Add(property.Name);
            }
        }

        return names;
    }

    private static readonly string[] SkippedEffectFields = ["MainKey", "ID"];

    // The field set is fixed for the build, so resolve it once.
    private static PropertyInfo[]? _tellingFields;

    /// <summary>
    /// Only public int and float properties declared on Config_Effect itself are kept, minus the
    /// key fields and any that RewardKind.IsTellingField rejects.
    /// </summary>
    private static PropertyInfo[] TellingFields() =>
        _tellingFields ??= typeof(Config_Effect)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Where(property => !SkippedEffectFields.Contains(property.Name)
                && RewardKind.IsTellingField(property.Name)
                && (property.PropertyType == typeof(int) || property.PropertyType == typeof(float)))
            .ToArray();

    private static bool IsSet(PropertyInfo property, Config_Effect effect)
    {
        if (property.PropertyType == typeof(int))
        {
            // A value that reads as null or 0 counts as unset. Any other value, negative ones
            // included, counts as set.
            return (int?)property.GetValue(effect) is not 0 and not null;
        }

        return property.PropertyType == typeof(float)
            ? (float?)property.GetValue(effect) is not 0f and not null
            : false;
    }

    private static string CharacterName(int id) =>
        Configs()?._Config_PlayerSelect_Dict is { } players
        && players.TryGetValue(id, out var player) && player is not null ? Text(player.Name) : id.ToString();

    private static Config_Talent? Talent(int id) =>
        Configs()?._Config_Talent_Dict is { } talents && talents.TryGetValue(id, out var talent) ? talent : null;

    private static List<int> Ids(Il2CppSystem.Collections.Generic.List<int>? ids)
    {
        List<int> read = [];
        if (ids is null)
        {
            return read;
        }

        for (var i = 0; i < ids.Count; i++)
        {
            read.Add(ids[i]);
        }

        return read;
    }

    private sealed class PlanTableBuild : ISlicedBuild<PlanTable>
    {
        private readonly List<PlanRow> _rows = [];
        public PlanTable Result { get; private set; } = PlanTable.Empty;

        /// <summary>
        /// The first step only gathers the dictionary's non-null values. Each later step reads one
        /// talent, so a slice can end between any two talents.
        /// </summary>
        public IEnumerable<bool> Steps()
        {
            List<Config_Talent> talents = [];
            if (Configs()?._Config_Talent_Dict is { } all)
            {
                foreach (var talent in all.Values)
                {
                    if (talent is not null)
                    {
                        talents.Add(talent);
                    }
                }
            }

            yield return true;
            foreach (var talent in talents)
            {
                // Only blessings that are available and have a name enter the table.
                if (talent.Type == PlanType && talent.Available != 0 && !string.IsNullOrEmpty(talent.Name))
                {
                    _rows.Add(Read(talent));
                }
                yield return true;
            }

            // Result stays empty until the last step, so no half-built table is ever exposed.
            Result = new PlanTable(_rows);
        }
    }

    private static string Text(string? key) =>
        string.IsNullOrEmpty(key) ? "" : ConstantTextTools.GetLocalText(key) ?? key;

    private static ConfigManager? Configs() => GameSingleton.Existing<ConfigManager>();

    private const float LookSeconds = 1f;

    /// <summary>
    /// The first check can happen only after a quarter of a second.
    /// </summary>
    private float _nextLookAt = 0.25f;

    // The whole table is one read, fed across frames; the blessing plan and the shop both hang off it.
    private readonly KeyedBuild<TableKey, PlanTable> _plans = new(_ => new PlanTableBuild());
}
