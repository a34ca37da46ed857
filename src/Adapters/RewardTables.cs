/*
 * Applies the reward file's plan to the game's config dictionaries and keeps it applied. Tick runs
 * at most once per CheckSeconds and waits until the tables and language maps are loaded. It uses
 * the native pointers of the six dictionaries to tell a reload from a file change. On a file
 * change it first runs the undo closures on the same tables; on a reload it drops them, because
 * they point at discarded rows. It then builds a plan through a GameTables view that hides the
 * rows this mod made, and writes rows, pools, days and texts. Each row, pool and day write also
 * records an undo closure and reports a claim with a matching take-back. Texts go in under the
 * mod's own keys and stay: undoing the fields that name them restores the game's text, and a made
 * row, which outlives an undo, keeps its name.
 */
using ExiledToolkit;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// <summary>
/// Puts the reward file into the game's tables. Watches whether the game has replaced its
/// tables since the last look, or whether the file changed, and applies the file again when so.
/// </summary>
internal sealed class RewardTables
{
    /// <summary>
    /// Tick does its checks at most once per this many seconds. For example, a check at 10.2 makes
    /// every call before 11.2 return at once.
    /// </summary>
    private const float CheckSeconds = 1f;

    /// <summary>
    /// Called on every apply rather than held, so each apply reads the latest file.
    /// </summary>
    private readonly Func<RewardFile> _active;
    private readonly Action<string> _log;

    /// <summary>
    /// Native pointers of the six dictionaries at the last apply. A different tuple means the game
    /// swapped in new table objects.
    /// </summary>
    private (nint talents, nint buffs, nint effects, nint conditions, nint pools, nint days) _applied;
    private float _nextCheckAt;
    /// <summary>
    /// Closures that restore values overwritten in the current tables. Undo runs them newest first.
    /// </summary>
    private readonly List<Action> _undo = [];
    /// <summary>
    /// How to take back what this mod reported to the shared claims.
    /// </summary>
    private readonly List<Action> _takeBack = [];
    /// <summary>
    /// Rows this mod created (not replaced), keyed by table and id. GameTables and GameReader treat
    /// these as not the game's own, and Forget reports them removed.
    /// </summary>
    private readonly HashSet<(Table, int)> _made = [];
    /// <summary>
    /// Starts true so the first check always applies. Changed sets it again to force a reapply on
    /// unchanged tables.
    /// </summary>
    private bool _isStale = true;

    /// <summary>The grants of the last applied plan.</summary>
    public IReadOnlyList<MrGrant> Grants { get; private set; } = [];
    /// <summary>
    /// Read after the previous edits are undone, with made rows flagged through the predicate.
    /// </summary>
    public GameSnapshot Game { get; private set; } = GameSnapshot.Empty;
    public IReadOnlyList<string> Problems { get; private set; } = [];

    public RewardTables(Func<RewardFile> active, Action<string> log)
    {
        _active = active;
        _log = log;
    }

    /// <summary>
    /// Counts completed applies only; an early return in Tick leaves it unchanged.
    /// </summary>
    public int Edits { get; private set; }

    /// <summary>
    /// Only marks the plan stale; the reapply happens on the next check in Tick.
    /// </summary>
    public void Changed()
    {
        _isStale = true;
    }

    public void Tick(float now)
    {
        // Throttle: work happens only once now reaches the scheduled time.
        if (now < _nextCheckAt) return;
        _nextCheckAt = now + CheckSeconds;

        // Any missing manager, table or cache stops the check quietly, and it is retried a second
        // later.
        var manager = GameSingleton.Existing<ConfigManager>();
        var talents = manager?._Config_Talent_Dict;
        var buffs = manager?._Config_Buff_Dict;
        var effects = manager?._Config_Effect_Dict;
        var conditions = manager?._Config_ConditionSet_Dict;
        var pools = manager?._Config_RandomGroup_Dict;
        var days = manager?._Config_DailyRandom_Dict;
        var cache = manager?._customCache_k__BackingField;
        if (manager is null || talents is null || buffs is null || effects is null || conditions is null
            || pools is null || days is null || cache is null) return;
        // Nothing applies to a table that has not filled yet.
        if (talents.Count == 0 || buffs.Count == 0 || effects.Count == 0 || pools.Count == 0) return;
        // A reload refills the tables and then goes on to read the language files, so the
        // tables are full while the text is still not. Texts written before then only last
        // until the language files load.
        if (!GameText.IsLoaded(cache._EnglishLanguageMap_k__BackingField, cache._ChineseLanguageMap_k__BackingField)) return;

        // Native pointers identify the table objects themselves, not their contents.
        var applied = (talents.Pointer, buffs.Pointer, effects.Pointer, conditions.Pointer, pools.Pointer, days.Pointer);
        // Same tables and no file change: the last apply still stands.
        if (applied == _applied && !_isStale) return;

        // Same tables: own writes are undone first, so the plan sees the game's values and edits
        // do not stack. New tables: the old closures would write into dropped rows.
        if (applied == _applied) Undo();
        else Forget();
        _applied = applied;
        _isStale = false;

        // Read before any new write, so the snapshot has none of this apply's edits.
        Game = GameReader.Read(manager, cache, (table, id) => _made.Contains((table, id)));

        // GameTables shares the same _made set. Made rows survive Undo, so the plan still sees
        // them as not the game's.
        var plan = RewardPlan.Build(_active(), new GameTables(talents, buffs, effects, conditions, pools, days, _made));
        // Copied so that apply-time problems can be added to the plan's own.
        var problems = new List<string>(plan.Problems);

        foreach (var edit in plan.Rows)
        {
            // Every table other than Effect, Buff and Condition, which means Reward, goes to the
            // talent dictionary.
            string? problem = edit.Table switch
            {
                Table.Effect => Apply(effects, edit, () => new Config_Effect()),
                Table.Buff => Apply(buffs, edit, () => new Config_Buff()),
                Table.Condition => Apply(conditions, edit, () => new Config_ConditionSet()),
                _ => Apply(talents, edit, () => new Config_Talent()),
            };
            if (problem is not null) problems.Add(problem);
        }
        // Two edits on one pool each keep the list the previous one wrote. Newest-first undo
        // therefore ends on the game's original list.
        foreach (var edit in plan.Pools) Pool(pools[edit.Pool], edit);
        ReportPools(plan.Pools);
        foreach (var edit in plan.Days) Day(days[edit.Day], edit);
        WriteTexts(cache, plan.Texts);
        LastDayPatch.Use(plan.LastDays);
        OfferPatch.UseAlwaysOffered(plan.AlwaysOffered);
        // Grants and Problems change only after a full apply; an early return keeps the earlier
        // ones.
        Grants = plan.Grants;
        Problems = problems;
        CompanionBuffs.Use(plan.Companions);
        Edits++;

        // Logging comes last, so it covers both plan and apply problems.
        Report(plan, problems);
    }

    /// <summary>Take back what the last write did to the game's rows.</summary>
    private void Undo()
    {
        // Newest first, so an earlier write's old value lands last.
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        // Cleared so no closure can run twice.
        _undo.Clear();
        // Claims are withdrawn together with the values.
        TakeBack();
    }

    /// <summary>
    /// The tables were reloaded under us, so the rows are new and there is nothing left here to
    /// remove or restore.
    /// </summary>
    private void Forget()
    {
        // Dropped unrun: they hold rows of the replaced tables.
        _undo.Clear();
        TakeBack();
        // The new tables do not hold the made rows, so the registry is told they are removed.
        foreach (var (table, id) in _made)
            Claims.RemovedRows(Plugin.Guid, ClassOf(table), new[] { id });
        _made.Clear();
    }

    private void TakeBack()
    {
        // Each action withdraws one claim reported by the last apply.
        foreach (var action in _takeBack) action();
        _takeBack.Clear();
    }

    /// <param name="make">Builds an empty row of the table's type.</param>
    private string? Apply<T>(Il2CppSystem.Collections.Generic.Dictionary<int, T> table, RowEdit edit,
        Func<T> make) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        // A copyFrom edit builds a whole row, whether or not the id already exists.
        if (edit.CopyFrom is { } source) return Copy(table, edit, source, make);
        // A plain edit needs the row to exist; a missing row yields a problem text instead of an
        // exception.
        if (!table.ContainsKey(edit.Id)) return $"{edit.Table} {edit.Id} is gone";
        return Set(table[edit.Id]!, edit);
    }

    private string? Copy<T>(Il2CppSystem.Collections.Generic.Dictionary<int, T> table, RowEdit edit,
        int source, Func<T> make) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        // Missing source: nothing is written and only the problem is returned.
        if (!table.ContainsKey(source)) return $"{edit.Table} {edit.Id}: copyFrom {source} is gone";
        // A row made earlier by this mod is still in the table after Undo. Treating it as not
        // replaced keeps the mod's own row out of the restore closures.
        bool own = _made.Contains((edit.Table, edit.Id));
        // Holds the game's row only when one exists at that id and this mod did not make it.
        var replaced = own || !table.ContainsKey(edit.Id) ? default : table[edit.Id];
        var row = make();
        // A fresh row is filled from the source, so the source row itself is never changed.
        RowFields.CopyAll(table[source]!, row);
        table[edit.Id] = row;
        // A replaced row is restored whole on undo. A new id goes into _made; adding it twice to
        // the set is harmless.
        if (replaced is not null) _undo.Add(() => table[edit.Id] = replaced);
        else _made.Add((edit.Table, edit.Id));
        // A newly made reward row stays in the table after Undo, so its only undo step zeroes the
        // Available field.
        if (replaced is null && row is Config_Talent reward) _undo.Add(() => reward._Available_k__BackingField = 0);
        // isOwnRow keeps per-field undo and reports out, since the whole row is already covered
        // above.
        var problem = Set(row, edit, true);
        // A new id is reported as an added row. A replaced row is reported field by field through
        // ReportWholeRow.
        if (replaced is null)
            Claims.AddedRows(Plugin.Guid, ClassOf(edit.Table), new[] { edit.Id });
        else
            ReportWholeRow(row, edit);
        return problem;
    }

    /// <summary>A replaced row is written whole, so every field it holds is reported.</summary>
    private void ReportWholeRow(object row, RowEdit edit)
    {
        foreach (var set in RowFields.ReadAll(row)) ReportWrite(row, edit, set.Field);
    }

    private string? Set(object row, RowEdit edit, bool isOwnRow = false)
    {
        // A failing field is collected and the remaining fields are still written.
        var problems = new List<string>();
        foreach (var field in edit.Fields)
        {
            // Read before the write, so the restore closure puts back the game's value.
            var old = RowFields.Get(row, field.Field);
            var problem = RowFields.Set(row, field.Field, field.Value);
            if (problem is not null) problems.Add(problem);
            else if (!isOwnRow) // An existing row - a write made while building a new one is not an edit
            {
                _undo.Add(() => RowFields.Restore(row, field.Field, old));
                // The value reported is read back from the row after the write.
                ReportWrite(row, edit, field.Field);
            }
        }
        // All failures are joined into one text, e.g. "Buff 12: a; b".
        return problems.Count == 0 ? null : $"{edit.Table} {edit.Id}: {string.Join("; ", problems)}";
    }

    /// <summary>
    /// Tells the shared claims which field this mod wrote, and keeps how to put it back.
    /// </summary>
    private void ReportWrite(object row, RowEdit edit, string field)
    {
        var table = ClassOf(edit.Table);
        Claims.Wrote(Plugin.Guid, table, edit.Id, field, RowFields.Reported(row, field));
        _takeBack.Add(() => Claims.PutBack(Plugin.Guid, table, edit.Id, field));
    }

    private void Day(Config_DailyRandom day, DayEdit edit)
    {
        // The old list objects are kept. New lists are assigned rather than changing the old ones,
        // so undo puts back the untouched originals.
        var oldPools = day._RandomPlanID_k__BackingField;
        var oldAmounts = day._RandomAmount_k__BackingField;
        var pools = new Il2CppSystem.Collections.Generic.List<int>();
        var amounts = new Il2CppSystem.Collections.Generic.List<int>();
        foreach (int p in edit.Pools) pools.Add(p);
        foreach (int a in edit.Amounts) amounts.Add(a);
        day._RandomPlanID_k__BackingField = pools;
        day._RandomAmount_k__BackingField = amounts;
        _undo.Add(() =>
        {
            day._RandomPlanID_k__BackingField = oldPools;
            day._RandomAmount_k__BackingField = oldAmounts;
        });
        // Both fields are always claimed, even when a list is unchanged.
        ReportDay(edit);
    }

    private void ReportDay(DayEdit edit)
    {
        // Lists are reported comma-joined, e.g. pools [3, 5] become "3,5".
        Claims.Wrote(Plugin.Guid, "Config_DailyRandom", edit.Day, "RandomPlanID", string.Join(",", edit.Pools));
        Claims.Wrote(Plugin.Guid, "Config_DailyRandom", edit.Day, "RandomAmount", string.Join(",", edit.Amounts));
        _takeBack.Add(() =>
        {
            Claims.PutBack(Plugin.Guid, "Config_DailyRandom", edit.Day, "RandomPlanID");
            Claims.PutBack(Plugin.Guid, "Config_DailyRandom", edit.Day, "RandomAmount");
        });
    }

    private void Pool(Config_RandomGroup pool, PoolEdit edit)
    {
        // As with Day, new lists replace the old ones, which stay intact for undo.
        var oldIds = pool._IdList_k__BackingField;
        var oldWeights = pool._CountList_k__BackingField;
        var ids = new Il2CppSystem.Collections.Generic.List<int>();
        var weights = new Il2CppSystem.Collections.Generic.List<int>();
        bool found = false;
        // Every existing id is kept in order; only a matching id gets the new weight.
        for (int i = 0; i < oldIds.Count; i++)
        {
            bool isTarget = oldIds[i] == edit.Reward;
            ids.Add(oldIds[i]);
            // A weight list shorter than the id list gives the missing entries weight 1. Ids [7,9]
            // with weights [4] and reward 9, weight 2 give weights [4,2]. Reward 11 gives ids
            // [7,9,11] with weights [4,1,2].
            weights.Add(isTarget ? edit.Weight : i < oldWeights.Count ? oldWeights[i] : 1);
            found |= isTarget;
        }
        // Not present: the reward is appended with its weight.
        if (!found)
        {
            ids.Add(edit.Reward);
            weights.Add(edit.Weight);
        }
        pool._IdList_k__BackingField = ids;
        pool._CountList_k__BackingField = weights;
        _undo.Add(() =>
        {
            pool._IdList_k__BackingField = oldIds;
            pool._CountList_k__BackingField = oldWeights;
        });
    }

    private void ReportPools(IReadOnlyList<PoolEdit> edits)
    {
        // One claim per pool covers all of its rewards and weights, with one take-back each.
        foreach (var grouped in edits.GroupBy(edit => edit.Pool))
        {
            int pool = grouped.Key;
            Claims.AddedTo(Plugin.Guid, "Config_RandomGroup", pool, "IdList", grouped.Select(edit => edit.Reward));
            Claims.AddedTo(Plugin.Guid, "Config_RandomGroup", pool, "CountList", grouped.Select(edit => edit.Weight));
            _takeBack.Add(() =>
            {
                Claims.TookOut(Plugin.Guid, "Config_RandomGroup", pool, "IdList");
                Claims.TookOut(Plugin.Guid, "Config_RandomGroup", pool, "CountList");
            });
        }
    }

    /// <summary>
    /// Class names used in claims. Reward rows fall to the default arm, Config_Talent.
    /// </summary>
    private static string ClassOf(Table table) => table switch
    {
        Table.Effect => "Config_Effect",
        Table.Buff => "Config_Buff",
        Table.Condition => "Config_ConditionSet",
        _ => "Config_Talent",
    };

    private static void WriteTexts(CustomCache cache, IReadOnlyList<TextEntry> texts)
    {
        var english = cache._EnglishLanguageMap_k__BackingField;
        var chinese = cache._ChineseLanguageMap_k__BackingField;
        var current = cache._LanguageMap_k__BackingField;
        foreach (var text in texts)
        {
            // Each text goes into both language maps when they exist.
            if (english is not null) english[text.Key] = text.En;
            if (chinese is not null) chinese[text.Key] = text.Zh;
            // The current map needs its own write only when it is neither language's map.
            if (current is not null && !IsSame(current, english) && !IsSame(current, chinese))
                current[text.Key] = IsChinese(cache) ? text.Zh : text.En;
        }
    }

    /// <summary>
    /// Compares native pointers, so two wrappers over one dictionary count as the same map.
    /// </summary>
    private static bool IsSame(Il2CppSystem.Collections.Generic.Dictionary<string, string> map,
        Il2CppSystem.Collections.Generic.Dictionary<string, string>? other)
        => other is not null && map.Pointer == other.Pointer;

    /// <summary>
    /// WriteTexts calls this only with a non-null current map, so a missing Chinese map means
    /// English.
    /// </summary>
    private static bool IsChinese(CustomCache cache)
        => cache._LanguageMap_k__BackingField?.Pointer == cache._ChineseLanguageMap_k__BackingField?.Pointer;

    private void Report(RewardPlan plan, List<string> problems)
    {
        // Only reward-table ids are listed; buff, effect and condition rows are not.
        var written = plan.Rows.Where(row => row.Table == Table.Reward).Select(row => row.Id).ToList();
        // Logs nothing when no reward was written and there are no problems.
        if (written.Count > 0 || problems.Count > 0)
            _log(written.Count == 0 ? "rewards file: no reward applies" : "rewards file: " + string.Join(", ", written) + " written");
        foreach (var problem in problems) _log("rewards file: " + problem);
    }

    /// <summary>
    /// The table view handed to RewardPlan.Build. Rows in the shared _made set read as absent. A
    /// new instance is made per apply, so its lazy caches never outlive the tables.
    /// </summary>
    private sealed class GameTables : IRewardTables
    {
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Config_Talent> _talents;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Config_Buff> _buffs;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Config_Effect> _effects;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Config_ConditionSet> _conditions;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Config_RandomGroup> _pools;
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Config_DailyRandom> _days;
        private readonly HashSet<(Table, int)> _made;

        private Dictionary<string, int>? _effectByScript;
        private int? _blankCondition;

        public GameTables(Il2CppSystem.Collections.Generic.Dictionary<int, Config_Talent> talents,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_Buff> buffs,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_Effect> effects,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_ConditionSet> conditions,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_RandomGroup> pools,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_DailyRandom> days,
            HashSet<(Table, int)> made)
        {
            _talents = talents;
            _buffs = buffs;
            _effects = effects;
            _conditions = conditions;
            _pools = pools;
            _days = days;
            _made = made;
        }

        public bool IsReward(int id) => Talent(id)?._Type_k__BackingField == RewardCatalog.PlanType;
        public bool HasTalent(int id) => Talent(id) is not null;
        /// <summary>
        /// A made id counts as absent even when the dictionary holds it.
        /// </summary>
        public bool HasBuff(int id) => !_made.Contains((Table.Buff, id)) && _buffs.ContainsKey(id);
        public bool HasEffect(int id) => !_made.Contains((Table.Effect, id)) && _effects.ContainsKey(id);
        public bool HasCondition(int id) => !_made.Contains((Table.Condition, id)) && _conditions.ContainsKey(id);

        /// <summary>
        /// The next tier is id + 1, but only if it is a reward whose condition row's TalentNeed
        /// lists id. For id 500, 501 is returned when its condition needs 500; otherwise 0.
        /// </summary>
        public int NextTier(int id)
        {
            int next = id + 1;
            int conditionId = RewardCondition(next);
            // RewardCondition returns 0 for absent rows, so the indexer only sees existing ids.
            var needs = conditionId == 0 ? null : _conditions[conditionId]._TalentNeed_k__BackingField;
            return IsReward(next) && needs is not null && needs.Contains(id) ? next : 0;
        }

        public bool HasPool(int id) => _pools.ContainsKey(id);
        public bool HasDay(int day) => _days.ContainsKey(day);

        public IReadOnlyList<DayEntry> GameDays() => GameReader.Days(_days);

        /// <summary>
        /// 0 for a missing pool or a null id list.
        /// </summary>
        public int PoolSize(int pool) => _pools.ContainsKey(pool) ? _pools[pool]?._IdList_k__BackingField?.Count ?? 0 : 0;

        /// <summary>The lowest id of a blank condition row of the game's own, one a row can name
        /// as "no condition".</summary>
        public int BlankCondition()
        {
            // Cached after the first scan, including 0 when no blank row exists.
            if (_blankCondition is { } known) return known;
            int found = 0;
            foreach (var row in _conditions)
            {
                // Keeps the smallest key among blank rows the game owns.
                if ((found == 0 || row.Key < found) && !_made.Contains((Table.Condition, row.Key))
                    && RowFields.IsBlank(row.Value))
                    found = row.Key;
            }
            _blankCondition = found;
            return found;
        }

        public int RewardBuff(int id) => Talent(id)?._BuffID_k__BackingField ?? 0;
        public int RewardCondition(int id)
        {
            int conditionId = Talent(id)?._ConditionSetId_k__BackingField ?? 0;
            // Gives 0 when the row names no condition or a condition id that is absent.
            return conditionId != 0 && _conditions.ContainsKey(conditionId) ? conditionId : 0;
        }

        /// <summary>The lowest id of a game effect that runs the given script.</summary>
        public int? EffectRunning(string script)
        {
            // Built once per instance. It maps each script name to its lowest game effect id and
            // skips effects this mod made.
            if (_effectByScript is null)
            {
                _effectByScript = [];
                foreach (var effect in _effects.Values)
                {
                    string? name = effect?._ConfigName_k__BackingField;
                    if (effect is null || name is null || _made.Contains((Table.Effect, effect._ID_k__BackingField))) continue;
                    if (!_effectByScript.TryGetValue(name, out int previous) || effect._ID_k__BackingField < previous)
                        _effectByScript[name] = effect._ID_k__BackingField;
                }
            }
            // Null when no game effect runs that script.
            return _effectByScript.TryGetValue(script, out int id) ? id : null;
        }

        private Config_Talent? Talent(int id)
        {
            // Made or missing ids give null, which is how IsReward, HasTalent and the reward
            // lookups hide made rows.
            if (_made.Contains((Table.Reward, id)) || !_talents.ContainsKey(id)) return null;
            return _talents[id];
        }
    }
}
