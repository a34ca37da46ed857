/*
 * Stand-in for the game's run (GameCore.HotUpdate.Battle.Logic): survival points, the day, the
 * leading role with its attributes, buffs and bag, the owned plans, and the game's own rules for
 * the end of a day, a refresh, a buy and a pin. Every method the plug-in patches is kept out of
 * inlining and keeps its parameter names.
 */
using System.Runtime.CompilerServices;
using GameCore.HotUpdate.ReduxUI;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic
{
    using Il2CppSystem.Collections.Generic;

    /// <summary>A running game: made by Start, found through the game's singletons.</summary>
    public sealed class BattleLogicWorld : Il2CppObjectBase
    {
        public SurvivalResultsManager _SurvivalResultsManager { get; private set; }
        public AgentManager _AgentManager { get; } = new();
        public GameTimeManager _GameTimeManager { get; } = new();
        public ItemManager _ItemManager { get; } = new();
        public DropItemManager _DropItemManager { get; } = new();
        public DataCollectionManager _DataCollectionManager { get; } = new();

        /// <summary>Starts a run with the character and survival points given, on day 1.</summary>
        public static BattleLogicWorld Start(int character, int points)
        {
            ConfigManager.CurrentPlayerSelectId = character;
            GameCounter.Reset();
            var world = new BattleLogicWorld();
            world._SurvivalResultsManager = new SurvivalResultsManager(world);
            world._SurvivalResultsManager.AddSurvivalPoint(points);
            State_Web_RogueSelect.Current = new State_Web_RogueSelect();
            Singletons.Set(world);
            Singletons.Set(new ReduxUISystem());
            return world;
        }

        /// <summary>The day ends: interest is paid, then the day's cards are offered; the next end is a day later.</summary>
        public void EndDay()
        {
            if (_SurvivalResultsManager.HasOffered) _GameTimeManager.Day++;
            _SurvivalResultsManager.SettleDailySurvivalPoints();
            _SurvivalResultsManager.OfferDay();
        }
    }

    public sealed class AgentManager : Il2CppObjectBase
    {
        private readonly LeadingRole _leader = new();

        public LeadingRole GetLeadingRole() => _leader;
    }

    public sealed class GameTimeManager : Il2CppObjectBase
    {
        public int Day { get; set; } = 1;

        public int GetDay() => Day;

        /// <summary>Days end in the evening.</summary>
        public int GetHour() => 20;
    }

    public sealed class DataCollectionManager : Il2CppObjectBase
    {
        public int totalCostSurvivalPoint;
    }

    public static class GameCounter
    {
        private static readonly System.Collections.Generic.Dictionary<string, int> Counters = new();

        public static int GetCounter(string key) => Counters.TryGetValue(key, out var value) ? value : 0;

        public static void SetCounter(string key, int value) => Counters[key] = value;

        internal static void Reset() => Counters.Clear();
    }

    public sealed class LeadingRole : Il2CppObjectBase
    {
        public LeadingRole()
        {
            Components = [new AttributeComponent(), new BuffComponent(), new SurvivalPlanningComponent(this)];
        }

        public long InstanceId => Pointer;
        public bool IsDead { get; set; }
        public int Gold { get; private set; }
        internal object[] Components { get; }

        /// <summary>How much cheaper the character buys plans at the day's end, 0 to 1.</summary>
        public static float SettlementBuyDiscountRatio { get; set; }

        public static float GetSettlementBuyDiscountRatio() => SettlementBuyDiscountRatio;

        public void AddGold(int gold) => Gold += gold;
    }

    public static class AgentTools
    {
        public static T GetAgentComponent<T>(LeadingRole role) where T : class => role.Components.OfType<T>().FirstOrDefault();
    }

    public sealed class Attribute
    {
        public int BaseValue { get; init; }
        public int StrengtheningValue { get; set; }
    }

    public sealed class AttributeComponent : Il2CppObjectBase
    {
        /// <summary>The coin rate: 5% of the points held, in GameKey.Attr_ScalingRatio units.</summary>
        public Dictionary<AttrName, Attribute> AttrDict { get; } = new();

        public AttributeComponent() => AttrDict[AttrName.Attr_Rate_Coin] = new Attribute { BaseValue = 500 };

        public void SetStrengtheningValue_Float(AttrName name, float value)
            => AttrDict[name].StrengtheningValue = (int)Math.Round(value * GameKey.Attr_ScalingRatio);

        public float Value(AttrName name) => (AttrDict[name].BaseValue + AttrDict[name].StrengtheningValue) / GameKey.Attr_ScalingRatio;
    }

    public sealed class BuffComponent : Il2CppObjectBase
    {
        public System.Collections.Generic.List<int> Buffs { get; } = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBuff(long casterId, int buffId) => Buffs.Add(buffId);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveBuff(int buffId) => Buffs.Remove(buffId);
    }

    /// <summary>The bag: up to Capacity items in all.</summary>
    public sealed class ItemManager : Il2CppObjectBase
    {
        public const int Capacity = 20;
        public System.Collections.Generic.List<(int Item, int Hour, int TimeLeft)> Bag { get; } = new();

        public bool TryAddItemToBag(long ownerId, int itemId, int count, int hour, int timeLeft, int quality, float durability,
            object extra, int source, object position, object parent, int slot, int group, bool silent, bool merge,
            bool fromShop, bool locked, int flags)
        {
            if (Bag.Count + count > Capacity) return false;
            for (var i = 0; i < count; i++) Bag.Add((itemId, hour, timeLeft));
            return true;
        }
    }

    public sealed class DropItemManager : Il2CppObjectBase
    {
        public System.Collections.Generic.List<(int Item, int Count)> Ground { get; } = new();

        public void DropItem(int itemId, int count, int hour, int timeLeft) => Ground.Add((itemId, count));
    }

    /// <summary>The survival points and the rewards screen of a run.</summary>
    public sealed partial class SurvivalResultsManager : Il2CppObjectBase
    {
        private readonly BattleLogicWorld _world;
        private int _points;
        private readonly HashSet<int> _cooldown = new();
        private List<int> _shownToday = new();

        internal SurvivalResultsManager(BattleLogicWorld world) => _world = world;

        public int TotalPoints { get; set; }
        public int _pinnedPlanId { get; private set; }
        public int _pinnedPlanSlot { get; private set; }
        internal bool HasOffered { get; private set; }

        private LeadingRole Role => _world._AgentManager.GetLeadingRole();
        private SurvivalPlanningComponent Planning => AgentTools.GetAgentComponent<SurvivalPlanningComponent>(Role);
        private static State_Web_RogueSelect Screen => State_Web_RogueSelect.Current;

        public int GetSurvivalPoint() => _points;

        public void AddSurvivalPoint(int points)
        {
            _points += points;
            TotalPoints += points;
            EventDispatcherTools.NotifyGlobal(EnumNotify_Common.SurvivalPointUpdated, _points);
        }

        public bool TrySpendSurvivalPoint(int points)
        {
            if (points > _points) return false;
            _points -= points;
            _world._DataCollectionManager.totalCostSurvivalPoint += points;
            EventDispatcherTools.NotifyGlobal(EnumNotify_Common.SurvivalPointUpdated, _points);
            return true;
        }

        /// <summary>The cards passed over at the last day's end, kept off the next one.</summary>
        public HashSet<int> GetPlanCooldownIds() => _cooldown;

        /// <summary>The day's cards: the game draws them and the rewards screen opens on them.</summary>
        internal void OfferDay()
        {
            var passed = Screen.CachedSurvivalPlanIds.Where(id => !Screen.BuyedTalentIds.Contains(id) && id != _pinnedPlanId).ToList();
            var offer = Planning.GetRandomSurvivalPlanIds(_world._GameTimeManager.GetDay(), _cooldown, _pinnedPlanId, _pinnedPlanSlot);
            _cooldown.Clear();
            foreach (var id in passed) _cooldown.Add(id);
            HasOffered = true;
            _shownToday = new List<int>();
            Screen.BuyedTalentIds = new List<int>();
            ReduxUISystem.Open<WebUI_RogueSelect>();
            Show(offer);
        }

        private void Show(List<int> offer)
        {
            foreach (var id in offer) _shownToday.Add(id);
            Ac_RogueSelect_WebRefreshSuccess.SendAction(offer);
        }

        /// <summary>A refresh: charges the refresh cost, then offers again, passing over what was shown today and what is bought.</summary>
        public bool RefreshSurvivalPlans()
        {
            if (!TrySpendSurvivalPoint(GameKey.RefreshCost))
            {
                Ac_PopText_AddPopText.SendAction("Text_NotEnoughPoints");
                return false;
            }
            var offer = Planning.GetRandomSurvivalPlanIds(_world._GameTimeManager.GetDay(), _shownToday,
                Screen.BuyedTalentIds, _cooldown, _pinnedPlanId, _pinnedPlanSlot);
            Show(offer);
            return true;
        }

        /// <summary>Buys a card: spends its cost, owns the plan and gives its buff.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnBuySurvivalPlan(int talentId)
        {
            var row = Singletons.Get<ConfigManager>()?.Get_Config_Talent(talentId);
            if (row is null || !Planning.IsValidTalentId(talentId, false)) return false;
            var cost = Math.Max(0, (int)((1f - LeadingRole.GetSettlementBuyDiscountRatio()) * row.LvUpCost + 0.5f));
            if (!TrySpendSurvivalPoint(cost))
            {
                Ac_PopText_AddPopText.SendAction("Text_NotEnoughPoints");
                return false;
            }
            Planning.Activate(talentId);
            if (_pinnedPlanId == talentId) _pinnedPlanId = 0;
            Screen.BuyedTalentIds.Add(talentId);
            Reducer_Web_RogueSelect.Dispatch(Screen);
            return true;
        }

        /// <summary>Pins a card so the next offer keeps it; the pinned card again unpins it.</summary>
        public void OnPinSurvivalPlan(int id, int slot)
        {
            (_pinnedPlanId, _pinnedPlanSlot) = _pinnedPlanId == id ? (0, 0) : (id, slot);
            Ac_RogueSelect_WebPinChanged.SendAction(_pinnedPlanId);
        }
    }

    /// <summary>The plans the role owns, and the game's draws of new ones.</summary>
    public sealed class SurvivalPlanningComponent : Il2CppObjectBase
    {
        public const int CardCount = 3;
        public static Random Dice { get; set; } = new();
        private readonly LeadingRole _role;

        internal SurvivalPlanningComponent(LeadingRole role) => _role = role;

        public List<int> _SaveCache_k__BackingField { get; } = new();

        private static ConfigManager Config => Singletons.Get<ConfigManager>();
        private static int Today => Singletons.Get<BattleLogicWorld>()?._GameTimeManager.GetDay() ?? 0;

        public bool HasActivated(int talentId) => _SaveCache_k__BackingField.Contains(talentId);

        /// <summary>Gives the plan's buff; one that can be taken again is not kept among the owned.</summary>
        internal void Activate(int talentId)
        {
            var row = Config.Get_Config_Talent(talentId);
            if (!row.IsReget) _SaveCache_k__BackingField.Add(talentId);
            var buff = row.BuffID;
            if (buff != 0) AgentTools.GetAgentComponent<BuffComponent>(_role).AddBuff(_role.InstanceId, buff);
        }

        /// <summary>Whether a pinned card may stay on the next offer.</summary>
        public bool CanKeepPinnedPlan(int talentId) => IsValidTalentId(talentId, false);

        /// <summary>Whether the reward can be offered now: available, not owned unless it can be taken again, for this character and mode, its day reached and its needs owned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValidTalentId(int talentId, bool ignoreNeeds)
        {
            var row = Config?.Get_Config_Talent(talentId);
            if (row is null || row.Type != 2 || row.Available == 0 || HasActivated(talentId) && !row.IsReget) return false;
            if (GameKey.IsRowBlockedInDemoTwo(row.DemoTwoMode) || GameKey.IsRowBlockedInEndless(row.EndlessMode)) return false;
            if (row.PlayerSelectId is { Count: > 0 } only && !only.Contains(ConfigManager.GetCurrentPlayerSelectId())) return false;
            if (!Config._Config_ConditionSet_Dict.TryGetValue(row.ConditionSetId, out var condition)) return true;
            if (condition.SurvivalToDay > Today) return false;
            return ignoreNeeds || condition.TalentNeed is null || condition.TalentNeed.All(HasActivated);
        }

        /// <summary>Draws up to count rewards from the pool by weight, passing over the ones given.</summary>
        public List<int> GetRandomIdsFromGroup(int groupId, int count, int day, List<int> excludeIds, ICollection<int> cooldownIds)
            => GetRandomIdsFromGroup(groupId, count, day, null, null, excludeIds, cooldownIds);

        public List<int> GetRandomIdsFromGroup(int groupId, int count, int day, List<int> displayedIds, List<int> buyedIds,
            List<int> excludeIds, ICollection<int> cooldownIds)
        {
            var drawn = new List<int>();
            if (!Config._Config_RandomGroup_Dict.TryGetValue(groupId, out var pool)) return drawn;
            var left = new System.Collections.Generic.List<(int Id, int Weight)>();
            for (var i = 0; i < pool._IdList_k__BackingField.Count; i++)
            {
                var id = pool._IdList_k__BackingField[i];
                var weight = pool._CountList_k__BackingField is { } weights && i < weights.Count ? weights[i] : 1;
                if (weight > 0 && IsValidTalentId(id, false) && !In(excludeIds, id) && !In(displayedIds, id) && !In(buyedIds, id)
                    && !In(cooldownIds, id) && left.All(seen => seen.Id != id))
                    left.Add((id, weight));
            }
            while (drawn.Count < count && left.Count > 0)
            {
                var roll = Dice.Next(left.Sum(entry => entry.Weight));
                var at = 0;
                while (roll >= left[at].Weight) roll -= left[at++].Weight;
                drawn.Add(left[at].Id);
                left.RemoveAt(at);
            }
            return drawn;
        }

        /// <summary>The end of a day's cards: the day's pools drawn in turn, the pinned card kept in its slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<int> GetRandomSurvivalPlanIds(int day, ICollection<int> cooldownIds, int pinnedId, int pinnedSlot)
            => Offer(day, null, null, cooldownIds, pinnedId, pinnedSlot);

        /// <summary>A refresh's cards: as at the day's end, passing over the cards shown and bought.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<int> GetRandomSurvivalPlanIds(int day, List<int> displayedIds, List<int> buyedIds, ICollection<int> cooldownIds,
            int pinnedId, int pinnedSlot)
            => Offer(day, displayedIds, buyedIds, cooldownIds, pinnedId, pinnedSlot);

        private List<int> Offer(int day, List<int> displayedIds, List<int> buyedIds, ICollection<int> cooldownIds, int pinnedId, int pinnedSlot)
        {
            var pinned = pinnedId > 0 && CanKeepPinnedPlan(pinnedId);
            var offer = new List<int>();
            if (pinned) offer.Add(pinnedId);
            var daily = Config.GetDailyRandomConfig(day);
            for (var i = 0; daily is not null && i < daily.RandomPlanID.Count && i < daily.RandomAmount.Count; i++)
                foreach (var id in GetRandomIdsFromGroup(daily.RandomPlanID[i], daily.RandomAmount[i], day, displayedIds, buyedIds, offer, cooldownIds))
                    offer.Add(id);
            if (!pinned) return offer;
            offer.RemoveAt(0);
            while (offer.Count >= CardCount) offer.RemoveAt(offer.Count - 1);
            offer.Insert(Math.Min(pinnedSlot, offer.Count), pinnedId);
            return offer;
        }

        private static bool In(ICollection<int> ids, int id) => ids is not null && ids.Contains(id);
    }
}
