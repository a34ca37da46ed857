/*
 * Stand-in for the game's rewards screen state (GameCore.HotUpdate.ReduxUI) and the observable
 * card list it builds (ObservableCollections): the offered ids, the pinned and bought ones, and
 * the actions that change them and rebuild the list.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using ObservableCollections;

namespace ObservableCollections
{
    public sealed class ObservableList<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);

        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    using Il2CppSystem.Collections.Generic;

    public sealed class Reactive<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    /// <summary>One card on the rewards screen.</summary>
    public sealed class RogueSelectItem(int id, int slot, string name, int cost, bool bought, bool pinned)
    {
        public Reactive<int> Id { get; } = new(id);
        public string Name { get; } = name;
        public int Slot { get; } = slot;
        public int Cost { get; } = cost;
        public Reactive<bool> Bought { get; } = new(bought);
        public Reactive<bool> Pinned { get; } = new(pinned);
    }

    public sealed class State_Web_RogueSelect : Il2CppObjectBase
    {
        /// <summary>The rewards screen's state in the running game.</summary>
        public static State_Web_RogueSelect Current { get; set; } = new();

        public List<int> CachedSurvivalPlanIds { get; set; } = new();
        public List<int> BuyedTalentIds { get; set; } = new();
        public int PinnedPlanId { get; set; }
        public ObservableList<RogueSelectItem> List { get; } = new();
    }

    public static class Reducer_Web_RogueSelect
    {
        /// <summary>Raised after each build, hooks on it included, for the screen to draw the cards.</summary>
        public static event Action<State_Web_RogueSelect> Built;

        /// <summary>The game's actions reach the list here: it is built, then drawn.</summary>
        public static void Dispatch(State_Web_RogueSelect state)
        {
            BuildList(state);
            Built?.Invoke(state);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildList(State_Web_RogueSelect state)
        {
            state.List.Clear();
            var config = Singletons.Get<ConfigManager>();
            for (var slot = 0; slot < state.CachedSurvivalPlanIds.Count; slot++)
            {
                var id = state.CachedSurvivalPlanIds[slot];
                var row = config?.Get_Config_Talent(id);
                state.List.Add(new RogueSelectItem(id, slot, ConstantTextTools.GetLocalText(row?.Name ?? "") ?? id.ToString(), row?.LvUpCost ?? 0,
                    state.BuyedTalentIds.Contains(id), id == state.PinnedPlanId));
            }
        }
    }

    public static class Ac_RogueSelect_WebPinChanged
    {
        public static void SendAction(int pinnedId)
        {
            State_Web_RogueSelect.Current.PinnedPlanId = pinnedId;
            Reducer_Web_RogueSelect.Dispatch(State_Web_RogueSelect.Current);
        }
    }

    public static class Ac_RogueSelect_WebRefreshSuccess
    {
        public static void SendAction(List<int> ids)
        {
            State_Web_RogueSelect.Current.CachedSurvivalPlanIds = ids;
            Reducer_Web_RogueSelect.Dispatch(State_Web_RogueSelect.Current);
        }
    }

    /// <summary>The game's popup line, in the language it shows.</summary>
    public static class Ac_PopText_AddPopText
    {
        public static event Action<string> Shown;

        public static void SendAction(string key) => Shown?.Invoke(ConstantTextTools.GetLocalText(key) ?? key);
    }

    public sealed class WebUI_RogueSelect : Il2CppObjectBase;

    public sealed class ReduxUISystem : Il2CppObjectBase
    {
        private static readonly System.Collections.Generic.HashSet<Il2CppSystem.Type> Active = new();

        public static void Open<T>() => Active.Add(Il2CppInterop.Runtime.Il2CppType.Of<T>());

        public static void Close<T>() => Active.Remove(Il2CppInterop.Runtime.Il2CppType.Of<T>());

        public bool IsUIActive(Il2CppSystem.Type type) => Active.Contains(type);
    }
}
