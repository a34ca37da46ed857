/*
 * Builds a RewardPlan from a parsed reward file by checking every entry against the game's tables
 * through IRewardTables and turning the usable ones into row edits, pool weights, texts, grants
 * and companion lists. Build drives one Builder in a fixed order: standalone effect and buff rows
 * first, then each reward, then day edits, and finally the any-day weights, which need the
 * finished day list. Each reward is staged in a Pending object and merged only when all its tiers
 * pass, so a failing reward leaves nothing behind except a line in Problems. Ids the file creates
 * are tracked in two sets so that later entries treat them as taken.
 */
namespace MoreRewards.Core;

/// <summary>Everything a reward file changes about one game: extra rows for its tables, weighted chances, and the text those rows need.</summary>
/// <remarks><para>
/// "Row" throughout means one "ID" line of a game table.
/// </para></remarks>
public sealed record RewardPlan(
    IReadOnlyList<RowEdit> Rows,
    IReadOnlyList<PoolEdit> Pools,
    IReadOnlyList<TextEntry> Texts,
    IReadOnlyList<MrGrant> Grants,
    IReadOnlyList<Companion> Companions,
    IReadOnlyList<DayEdit> Days,
    IReadOnlyDictionary<int, int> LastDays,
    IReadOnlyList<int> AlwaysOffered,
    IReadOnlyList<string> Problems)
{
    /// <summary>Which More Rewards effects a reward file may give.</summary>
    public static readonly IReadOnlyList<string> MrEffects = [WindPower, Investor, MoreCards, MoreLocks, FreeRefresh, BanTokens, SupplyCrate, Lottery];

    /// <summary>A game effect that runs nothing. <see cref="MrGrant"/> puts it on a More Rewards buff: the mod, not the game, does what the buff is for.</summary>
    public const string MarkerScript = "Buff_Empty";

    /// <summary>The prefix of an effect starting a game script: <c>"game:Wind_Power"</c>. A reward giving a script the game does not have is skipped.</summary>
    public const string GamePrefix = "game:";

    /// <summary>The prefix of an effect More Rewards stands in for itself: <c>"mr:wind-power"</c>.</summary>
    public const string MrPrefix = "mr:";

    /// <summary>The Wind Power effect.</summary>
    public const string WindPower = "wind-power";

    public const string WindShare = "FloatValue0";

    /// <summary>
    /// The other More Rewards effect names, each also listed in MrEffects; a grant carries exactly
    /// one of these once the mr: prefix is cut off.
    /// </summary>
    public const string Investor = "investor";
    public const string MoreCards = "more-cards";
    public const string MoreLocks = "more-locks";
    public const string FreeRefresh = "free-refresh";
    public const string BanTokens = "ban-tokens";
    public const string SupplyCrate = "supply-crate";
    public const string Lottery = "lottery";
    /// <summary>
    /// Field names of effect settings. CountField, RateField and LeastField all name IntValue0, so
    /// which meaning applies depends on the effect the row belongs to.
    /// </summary>
    public const string CountField = "IntValue0";
    public const string RateField = "IntValue0";
    public const string CapField = "IntValue1";
    public const string LeastField = "IntValue0";
    public const string MostField = "IntValue1";
    public const string ItemsField = "Items";
    public const string CountsField = "Counts";

    /// <summary>
    /// Prepended to a script name to form both the ConfigName written on effect rows and the name
    /// EffectRunning looks up, so game:Wind_Power is searched as Buff/Wind_Power.
    /// </summary>
    private const string ScriptPrefix = "Buff/";
    /// <summary>
    /// Starts every text key and the Source of condition sets copied from the blank one, for
    /// example MoreRewards_Reward_Name_5000.
    /// </summary>
    private const string KeyPrefix = "MoreRewards_";

    /// <summary>Turns a parsed file into the rows and pool entries to add.</summary>
    public static RewardPlan Build(RewardFile file, IRewardTables tables)
    {
        // The order matters: file rows are registered before any reward, so AddGives sees their
        // ids as taken, and AddAnyDay needs the kept day edits, so it runs last.
        Builder builder = new(tables);
        // Disabled rewards are dropped before the duplicate check, so their ids stay free for
        // later entries.
        List<RewardEntry> entries = Distinct([.. file.Rewards.Where(reward => reward.Enabled)], builder.Problems);

        // A reward's own effect and buff rows are added here, apart from AddReward, so they are
        // added even when AddReward later skips that reward.
        builder.AddRows(Table.Effect, file.Effects.Concat(entries.SelectMany(reward => reward.Effects)));
        builder.AddRows(Table.Buff, file.Buffs.Concat(entries.SelectMany(reward => reward.Buffs)));
        foreach (RewardEntry reward in entries) builder.AddReward(reward);
        foreach (DayEntry day in file.Days) builder.AddDay(day);

        builder.AddAnyDay(MainPools.Of(MainPools.Days(tables.GameDays(), builder.Days), tables.PoolSize));
        return new RewardPlan(builder.Rows, builder.Pools, builder.Texts, builder.Grants, builder.Companions, builder.Days, builder.LastDays, builder.AlwaysOffered, builder.Problems);
    }

    /// <summary>Keeps the first of any reward that another entry in the file also names.</summary>
    private static List<RewardEntry> Distinct(IEnumerable<RewardEntry> rewards, List<string> problems)
    {
        HashSet<int> seen = [];
        List<RewardEntry> kept = [];
        foreach (RewardEntry reward in rewards)
        {
            // FirstOrDefault yields 0 when none of this entry's ids has been seen. With A naming
            // 100 and 101 and B naming 101 and 102, B is skipped with 101 reported, and 102 stays
            // free.
            int duplicate = reward.Ids.FirstOrDefault(seen.Contains);
            if (duplicate != 0) { problems.Add($"reward {reward.Id} was skipped: reward {duplicate} is already used by an entry above it"); continue; }
            seen.UnionWith(reward.Ids);
            kept.Add(reward);
        }
        return kept;
    }

    /// <summary>A reward's name with its tier number added, once a reward has more than one tier.</summary>
    private static LocalText Numbered(LocalText name, int index, int count)
    {
        // A null name stays null, and a single-tier reward keeps its name as written. For "Luck"
        // at index 2 of 3, this gives "Luck III" in English and "Luck Lv3" in Chinese.
        if (name == null || count == 1) return name;
        return new LocalText($"{name.En} {Roman[index]}", $"{name.Zh} Lv{index + 1}");
    }

    /// <summary>
    /// Ten numerals, as many tiers as Chain follows.
    /// </summary>
    private static readonly string[] Roman = ["I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X"];

    /// <summary>Whether an effect is one of this mod's own.</summary>
    private static bool IsMr(GiveEntry give) => give.Effect.StartsWith(MrPrefix, StringComparison.Ordinal);

    /// <summary>The buff of an end-of-day reward's tier: its id times ten, so the buffs of its further gives fit right behind it.</summary>
    public static int BuffOf(int rewardId) => rewardId * 10;

    /// <summary>The effect a buff starts: two hundred million above it.</summary>
    public static int EffectOf(int buff) => 200_000_000 + buff;

    /// <summary>A field set to a whole number.</summary>
    private static FieldSet Whole(string field, int value) => new(field, new FieldValue.Number(value));

    /// <summary>A field set to text.</summary>
    private static FieldSet Text(string field, string value) => new(field, new FieldValue.Text(value));

    /// <summary>A copy of <paramref name="fields"/> with <paramref name="first"/> in front of all of them — the "ID" a copied row needs.</summary>
    private static List<FieldSet> Prepend(IReadOnlyList<FieldSet> fields, FieldSet first) { return [first, .. fields]; }

    /// <summary>A tier's facts once it is known what it copies.</summary>
    private sealed record Level(int Index, int Id, bool IsNew, int Source, IReadOnlyList<int> Needs, int? FromDay, int? Cost, LocalText Name, LocalText Description, IReadOnlyList<PoolEntry> Pools, IReadOnlyList<FieldSet> Fields);
    /// <summary>
    /// Stages one reward's output, so a problem at any tier discards everything staged for that
    /// reward, including rows from earlier tiers.
    /// </summary>
    private sealed class Pending
    {
        public List<RowEdit> Rows { get; } = [];
        public List<PoolEdit> Pools { get; } = [];
        public List<TextEntry> Texts { get; } = [];
        public List<MrGrant> Grants { get; } = [];
        public List<Companion> Companions { get; } = [];

        /// <summary>The condition sets the reward's tiers asked for of their own.</summary>
        public HashSet<int> OwnConditions { get; } = [];
    }

    /// <summary>One tier of an "any day" group.</summary>
    private sealed record AnyDayLevel(int Id, int Weight, IReadOnlyList<PoolEntry> Pools);

    /// <summary>
    /// One Builder lives for one Build call. Its lists and made-id sets accumulate across entries,
    /// so later entries see what earlier ones took.
    /// </summary>
    private sealed class Builder(IRewardTables tables)
    {
        private readonly IRewardTables _tables = tables;

        /// <summary>The effects the file adds, which count as if the game had them.</summary>
        private readonly HashSet<int> _madeEffects = [];

        /// <summary>The buffs the file adds, which count as if the game had them.</summary>
        private readonly HashSet<int> _madeBuffs = [];
        /// <summary>
        /// Filled by AddDayRules for accepted rewards and spread over the main day pools by
        /// AddAnyDay.
        /// </summary>
        private readonly List<AnyDayLevel> _anyDay = [];
        /// <summary>
        /// Merged output for all accepted entries. Only AddRows and a successful AddReward write to
        /// these.
        /// </summary>
        public List<RowEdit> Rows { get; } = [];
        public List<PoolEdit> Pools { get; } = [];
        public List<TextEntry> Texts { get; } = [];
        public List<MrGrant> Grants { get; } = [];
        public List<Companion> Companions { get; } = [];
        public List<string> Problems { get; } = [];

        /// <summary>The file's days, after the problems below take out the ones the game cannot use.</summary>
        public List<DayEdit> Days { get; } = [];

        /// <summary>Each tier's last day to be offered, from its reward's toDay.</summary>
        public Dictionary<int, int> LastDays { get; } = [];

        /// <summary>The tiers whose reward is always offered.</summary>
        public List<int> AlwaysOffered { get; } = [];

        /// <summary>Adds each any-day tier to every main day pool its own pools do not name already.</summary>
        public void AddAnyDay(IReadOnlyList<int> mainPools)
        {
            // With main pools 1, 2 and 3 and a tier that names pool 2 itself with weight 5, this
            // adds the tier to pools 1 and 3 with weight 5, leaving pool 2's own weight alone.
            foreach (AnyDayLevel level in _anyDay)
                foreach (int pool in mainPools.Where(pool => level.Pools.All(own => own.Group != pool)))
                    Pools.Add(new(pool, level.Id, level.Weight));
        }

        /// <summary>Sets the pools one day draws from, unless the day is listed twice, is not a game day, or names a pool the game lacks.</summary>
        public void AddDay(DayEntry day)
        {
            // Every missing pool is collected first, so the message can list all of them.
            List<int> missing = [.. day.Pools.Where(pool => !_tables.HasPool(pool.Pool)).Select(pool => pool.Pool)];
            // Only the first problem applies. The duplicate check compares against days already
            // kept, then the day must exist in the game, then every pool must exist.
            string? problem = Days.Any(edit => edit.Day == day.Day) ? "is in the file twice; the first one is used"
                : !_tables.HasDay(day.Day) ? "is not in the game's day table"
                : missing.Count > 0 ? $"uses pool {string.Join(", ", missing)}, which the game does not have"
                : null;
            if (problem != null) { Problems.Add($"day {day.Day} {problem}"); return; }

            // Pools with an amount of zero or less are dropped only after validation, so a missing
            // pool still rejects the day even when its amount is zero.
            List<DayPool> kept = [.. day.Pools.Where(pool => pool.Amount > 0)];
            Days.Add(new(day.Day, [.. kept.Select(pool => pool.Pool)], [.. kept.Select(pool => pool.Amount)]));
        }

        /// <summary>Adds the file's own effect or buff rows, each either an edit of a row that exists or a copy of one.</summary>
        public void AddRows(Table table, IEnumerable<RowEntry> entries)
        {
            foreach (RowEntry entry in entries)
            {
                // Used only to word the problem messages.
                string kind = table == Table.Effect ? "effect" : "buff";
                // A copy needs a source that the game has or that an earlier entry of this file
                // made.
                if (entry.CopyFrom is int source && !Exists(table, source))
                {
                    Problems.Add($"{kind} {entry.Id} was skipped: copyFrom {source} is not a {kind} the game has");
                    continue;
                }
                // Without copyFrom the entry edits an existing row, so that row must already
                // exist.
                if (entry.CopyFrom is null && !Exists(table, entry.Id))
                {
                    Problems.Add($"{kind} {entry.Id} was skipped: the game has no such {kind}; give a copyFrom to make a new one");
                    continue;
                }
                // A copy gets its own id written first; an edit keeps the row's id as it is.
                IReadOnlyList<FieldSet> fields = entry.CopyFrom is null ? entry.Fields : Prepend(entry.Fields, Whole("ID", entry.Id));
                Rows.Add(new(table, entry.Id, entry.CopyFrom, fields));
                // Registering the id lets later entries copy from it and makes AddGives treat it
                // as taken.
                Made(table).Add(entry.Id);
            }
        }

        /// <summary>Adds every tier of one reward, or none of them when any tier has a problem.</summary>
        public void AddReward(RewardEntry reward)
        {
            Pending pending = new();
            // If Levels already failed, its message stays in place, since ??= leaves a non-null
            // value, and the first pass of the loop breaks.
            string? problem = Levels(reward, out List<Level> levels);
            foreach (Level level in levels)
            {
                // The checks run in this order and stop at the first message. AddLevel runs only
                // after all four have passed for that tier.
                problem ??= AddCondition(reward, level, pending) ?? AddGives(reward, level, pending) ?? AddLayers(reward, level, pending) ?? PoolProblem(level);
                if (problem != null) break;
                AddLevel(reward, level, pending);
            }
            if (problem != null)
            {
                Problems.Add($"reward {reward.Id} was skipped: {problem}");
                return;
            }

            // Runs before the merge, so the switch-off rows are added together with the rest of
            // the reward.
            SwitchOffLevelsAbove(reward, levels, pending);
            // Ids are reserved only for an accepted reward. Condition and reward-table rows are
            // not tracked here.
            foreach (RowEdit row in pending.Rows.Where(row => row.Table is Table.Effect or Table.Buff))
                Made(row.Table).Add(row.Id);
            Rows.AddRange(pending.Rows);
            Pools.AddRange(pending.Pools);
            Texts.AddRange(pending.Texts);
            Grants.AddRange(pending.Grants);
            Companions.AddRange(pending.Companions);
            AddDayRules(reward, levels);
        }

        /// <summary>A reward's day rules for each of its tiers: its last day, its any-day weight, and whether it is always offered.</summary>
        private void AddDayRules(RewardEntry reward, List<Level> levels)
        {
            bool ToDayAndFromDay(out int to, out int from)
            {
                // Only counts when toDay is positive and fromDay is given. For example, toDay 3
                // with fromDay 5 produces the warning below, but the reward is still kept.
                if (reward.ToDay is int day && day > 0 && reward.FromDay is int earlier) { to = day; from = earlier; return true; }
                to = 0; from = 0; return false;
            }
            if (ToDayAndFromDay(out int toDay, out int fromDay) && toDay < fromDay)
                Problems.Add($"reward {reward.Id} has a toDay of {toDay}, before its fromDay of {fromDay}, so it is never offered");

            foreach (Level level in levels)
            {
                // Every tier shares the reward's toDay. A toDay of zero or less sets no last day.
                if (reward.ToDay is int ended && ended > 0) LastDays[level.Id] = ended;
                // Only a positive weight puts the tier into the any-day group.
                if (reward.AnyDay is int weight and > 0) _anyDay.Add(new(level.Id, weight, level.Pools));
                if (reward.AlwaysOffered) AlwaysOffered.Add(level.Id);
            }
        }

        /// <summary>A reward's tiers: the game's own where the game has them as the next tier, otherwise new ones copied from the source's chain.</summary>
        private string? Levels(RewardEntry reward, out List<Level> levels)
        {
            levels = [];
            // The chain of the copied reward, or of the reward itself. New tiers take their source
            // from it.
            List<int> chain = Chain(reward.CopyFrom ?? reward.Id);
            for (int index = 0; index < reward.LevelCount; index++)
            {
                int id = reward.Id + index;
                LevelEntry level = reward.Levels?[index];
                // A later tier counts as the game's own only when the previous tier does and the
                // game's next tier of id - 1 is this id. With a game chain of 300, 301 and 302 and
                // four levels, 303 is new.
                bool inGame = _tables.IsReward(id) && (index == 0 || !levels[index - 1].IsNew && _tables.NextTier(id - 1) == id);
                string there = index == 0 ? "" : $"level {index + 1} (reward {id}) ";
                // An id the game uses as a reward, but not as this tier's successor, cannot be
                // made a tier.
                if (!inGame && _tables.IsReward(id)) return $"{there}is a reward the game has, but not the next level of {id - 1}";
                if (!inGame && _tables.HasTalent(id)) return there + "that ID is a talent, not an end-of-day reward";
                if (!inGame && index == 0 && reward.CopyFrom is null) return "the game has no such reward; give a copyFrom to make a new one";
                // An empty chain means there is nothing to copy new tiers from.
                if (!inGame && chain.Count == 0) return $"copyFrom {reward.CopyFrom} is not an end-of-day reward the game has";
                // New tiers past the chain's end reuse its last entry. A copy of chain 300 and 301
                // with three levels takes sources 300, 301 and 301.
                levels.Add(new(index, id, !inGame, inGame ? id : chain[Math.Min(index, chain.Count - 1)],
                    index == 0 ? reward.Needs : inGame ? null : [id - 1],
                    index == 0 ? reward.FromDay : null, level?.Cost ?? reward.Cost,
                    level?.Name ?? Numbered(reward.Name, index, reward.LevelCount),
                    level?.Description ?? reward.Description, level?.Pools ?? reward.Pools,
                    level is null ? reward.Fields : [.. reward.Fields, .. level.Fields]));
            }
            return null;
        }

        /// <summary>Turns off the game's tiers above the last one a file lists for a reward the game has.</summary>
        private void SwitchOffLevelsAbove(RewardEntry reward, List<Level> levels, Pending pending)
        {
            // Applies only when the file lists levels explicitly for a game reward and stops at a
            // tier the game has.
            if (reward.Levels is null || reward.CopyFrom is not null || levels.Count == 0 || levels[^1].IsNew) return;
            int top = levels[^1].Id;
            // With a game chain of 300 to 304 and three listed levels, 303 and 304 get Available
            // 0.
            foreach (int id in Chain(reward.Id).Where(id => id > top))
                pending.Rows.Add(new(Table.Reward, id, null, [Whole("Available", 0)]));
        }

        /// <summary>A reward the game has and its next tiers, at most ten of them.</summary>
        private List<int> Chain(int first)
        {
            List<int> chain = [];
            // The walk stops at id 0, at an id that is not a reward, or after ten ids, whatever
            // NextTier returns.
            for (int id = first; id != 0 && _tables.IsReward(id) && chain.Count < RewardEntry.MaxLevels; id = _tables.NextTier(id))
                chain.Add(id);
            return chain;
        }

        /// <summary>A tier's condition set: the game's own one edited for a tier the game has, or a new one copied from the source's set or a blank one.</summary>
        private string? AddCondition(RewardEntry reward, Level level, Pending pending)
        {
            // The condition set of the tier's source. Zero means it has none.
            int indexes = _tables.RewardCondition(level.Source);
            List<FieldSet> changed = [];
            if (level.Needs is { } needs) changed.Add(new("TalentNeed", new FieldValue.Numbers(needs)));
            if (reward.Furniture is { } furniture) changed.Add(new("NeedFurnitureObtainable", new FieldValue.Numbers(furniture)));
            // Negative fromDay values are clamped to 0.
            if (level.FromDay is int fromDay) changed.Add(Whole("SurvivalToDay", Math.Max(0, fromDay)));

            // A game tier that has a set is edited in place, and only when something changed.
            if (!level.IsNew && indexes != 0)
            {
                if (changed.Count > 0) pending.Rows.Add(new(Table.Condition, indexes, null, changed));
                return null;
            }
            // Nothing to copy and nothing to set, so the tier keeps no condition set. A new tier
            // whose source has a set still gets a copy below.
            if (indexes == 0 && changed.Count == 0) return null;

            int range = indexes != 0 ? indexes : _tables.BlankCondition();
            if (range == 0) return "the game has no empty condition set to copy, so \"needs\", \"furniture\" and \"fromDay\" cannot be set";
            // A new set always takes the tier's id, so that id must be free in the condition
            // table.
            if (_tables.HasCondition(level.Id)) return $"it needs condition set {level.Id}, which the game already uses";
            List<FieldSet> set = Prepend(changed, Whole("ID", level.Id));
            if (indexes == 0) set.Add(Text("Source", $"{KeyPrefix}{level.Id}"));
            pending.Rows.Add(new(Table.Condition, level.Id, range, set));
            // Lets AddLevel point the tier's ConditionSetId at this new set.
            pending.OwnConditions.Add(level.Id);
            return null;
        }

        /// <summary>Sets how often the buff of a tier the game has can stack, when the reward gives nothing of its own.</summary>
        private string? AddLayers(RewardEntry reward, Level level, Pending pending)
        {
            // When the reward has gives, AddGives sets layers on the first new buff instead.
            if (reward.Layers is not int layers || reward.Gives.Count > 0) return null;
            if (level.IsNew) return "\"layers\" on a new reward needs \"gives\", so it does not change the buff of the reward it copies";
            int buff = _tables.RewardBuff(level.Id);
            if (buff == 0) return $"reward {level.Id} gives no buff, so \"layers\" cannot be set";
            // The game's buff is edited in place. A layers value of 0 or less becomes 1.
            pending.Rows.Add(new(Table.Buff, buff, null, [Whole("MaxLayerCount", Math.Max(1, layers))]));
            return null;
        }

        /// <summary>A buff and an effect for each thing a tier gives, copied from the source's buff; the first buff carries the tier's text, the others are hidden companions of it.</summary>
        private string? AddGives(RewardEntry reward, Level level, Pending pending)
        {
            if (reward.Gives.Count == 0) return null;
            // Every new buff copies the source tier's buff, so a source without one rejects the
            // reward.
            int source = _tables.RewardBuff(level.Source);
            List<int> companions = [];
            if (source == 0) return $"reward {level.Source} gives no buff to copy";

            for (int index = 0; index < reward.Gives.Count; index++)
            {
                GiveEntry give = reward.Gives[index];
                string which = reward.Gives.Count == 1 ? "\"give\"" : $"give {index + 1}";
                bool isMr = IsMr(give);
                if (!isMr && !give.Effect.StartsWith(GamePrefix, StringComparison.Ordinal))
                    return $"{which} is \"{give.Effect}\"; only game effects (\"{GamePrefix}...\") and More Rewards effects (\"{MrPrefix}...\") can be given";
                if (isMr && !MrEffects.Contains(give.Effect[MrPrefix.Length..]))
                    return $"{which} is \"{give.Effect}\", which More Rewards does not have; it has {string.Join(", ", MrEffects.Select(name => MrPrefix + name))}";

                // More Rewards effects all run the marker script; the mod's grant does the actual
                // work.
                string script = isMr ? MarkerScript : give.Effect[GamePrefix.Length..];
                if (_tables.EffectRunning(ScriptPrefix + script) is not int scriptEffect)
                    return "no effect in the game runs \"" + GamePrefix + script + "\"";

                int buff = BuffOf(level.Id) + index;
                int effect = EffectOf(buff);
                // Only a first give on a game tier whose buff is already BuffOf(id) may reuse that
                // id from the game's own table.
                bool reused = index == 0 && !level.IsNew && source == buff;
                if (_madeBuffs.Contains(buff) || _madeEffects.Contains(effect) || !reused && (_tables.HasBuff(buff) || _tables.HasEffect(effect)))
                    return $"it needs buff {buff} and effect {effect}, and one of them is already in use";

                List<FieldSet> effectFields = [Whole("ID", effect), Text("ConfigName", ScriptPrefix + script)];
                List<FieldSet> buffFields = [Whole("ID", buff), Whole("EffectConfigId", effect)];
                // A More Rewards give's fields go into its grant, and a game give's fields go onto
                // the copied effect row.
                if (isMr) pending.Grants.Add(new(give.Effect[MrPrefix.Length..], level.Id, give.FieldsAt(level.Index)));
                else effectFields.AddRange(give.FieldsAt(level.Index));

                if (index == 0)
                {
                    // Only the first buff carries layers and the tier's text; the others are
                    // hidden and listed as its companions.
                    if (reward.Layers is int layers) buffFields.Add(Whole("MaxLayerCount", Math.Max(1, layers)));
                    AddText(buffFields, "Name", "Buff", buff, level.Name, pending);
                    AddText(buffFields, "Des", "Buff", buff, level.Description, pending);
                }
                else
                {
                    buffFields.Add(new("IsHide", new FieldValue.Flag(true)));
                    companions.Add(buff);
                }
                pending.Rows.Add(new(Table.Effect, effect, scriptEffect, effectFields));
                pending.Rows.Add(new(Table.Buff, buff, source, buffFields));
            }
            // For tier 5000 with two gives, this records Companion(50000, [50001]).
            if (companions.Count > 0) pending.Companions.Add(new(BuffOf(level.Id), companions));
            return null;
        }

        /// <summary>The pools a tier names that the game does not have.</summary>
        private string? PoolProblem(Level level)
        {
            // Runs last in the check chain, after rows for this tier may already be staged.
            List<int> missing = [.. level.Pools.Where(pool => !_tables.HasPool(pool.Group)).Select(pool => pool.Group)];
            return missing.Count != 0 ? "the game has no pool " + string.Join(", ", missing) : null;
        }

        /// <summary>One tier's row in the reward table, its text, and its chances in the pools it names.</summary>
        private void AddLevel(RewardEntry reward, Level level, Pending pending)
        {
            List<FieldSet> on = [];
            // A new tier overwrites the copied row's identity and starts at level 1, available. A
            // game tier is edited only in the fields set below.
            if (level.IsNew) { on.Add(Whole("ID", level.Id)); on.Add(Whole("TalentID", level.Id)); on.Add(Whole("Lv", 1)); on.Add(Whole("Available", 1)); }
            // A new tier that copied nothing has no ConditionSetId, since AddCondition made no set
            // for it.
            if (pending.OwnConditions.Contains(level.Id)) on.Add(Whole("ConditionSetId", level.Id));
            // File fields come after the identity fields and before cost, buff and text.
            on.AddRange(level.Fields);

            if (level.Cost is { } cost) on.Add(Whole("LvUpCost", cost));
            // Points the tier at the first buff AddGives made for it.
            if (reward.Gives.Count > 0) on.Add(Whole("BuffID", BuffOf(level.Id)));
            AddText(on, "Name", "Reward", level.Id, level.Name, pending);
            AddText(on, "Dec", "Reward", level.Id, level.Description, pending);
            // Only new tiers copy a source row; game tiers are edited in place.
            pending.Rows.Add(new(Table.Reward, level.Id, level.IsNew ? level.Source : null, on));
            pending.Pools.AddRange(level.Pools.Select(pool => new PoolEdit(pool.Group, level.Id, pool.Weight)));
        }

        /// <summary>Adds one text field with its translation, when the reward has the text at all.</summary>
        private static void AddText(List<FieldSet> fields, string field, string table, int id, LocalText text, Pending pending)
        {
            // A null text adds nothing, so the row keeps the copied or original text.
            if (text is null) return;
            // One key per table, field and id, for example MoreRewards_Buff_Des_50000. The field
            // gets the key, and field_Local gets the Chinese text.
            string key = $"{KeyPrefix}{table}_{field}_{id}";
            fields.Add(Text(field, key));
            fields.Add(Text(field + "_Local", text.Zh));
            pending.Texts.Add(new(key, text.En, text.Zh));
        }

        /// <summary>Whether the file or the game has the effect or buff.</summary>
        private bool Exists(Table table, int id) => Made(table).Contains(id) || (table == Table.Effect ? _tables.HasEffect(id) : _tables.HasBuff(id));

        /// <summary>The ids the file added to the effect or buff table.</summary>
        private HashSet<int> Made(Table table) => table == Table.Effect ? _madeEffects : _madeBuffs;
    }
}
