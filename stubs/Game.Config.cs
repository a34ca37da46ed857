/*
 * Stand-in for the game's config tables (GameCore.HotUpdate): rows keep each column as a
 * _Name_k__BackingField property with the plain Name property over it, and ConfigManager loads
 * every table and both language maps from a data file (game-data.json beside this file).
 */
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate
{
    using Il2CppSystem.Collections.Generic;

    /// <summary>The game's singletons, as the toolkit finds them.</summary>
    public static class Singletons
    {
        private static readonly System.Collections.Generic.Dictionary<Type, object> Live = new();

        public static void Set<T>(T instance) where T : class
        {
            if (instance is null) Live.Remove(typeof(T)); else Live[typeof(T)] = instance;
        }

        public static T Get<T>() where T : class => Live.TryGetValue(typeof(T), out var found) ? (T)found : null;
    }

    /// <summary>
    /// Each _Name_k__BackingField here is a plain managed auto-property, and each plain property
    /// reads and writes it directly. In the Il2CppInterop classes made for the game, these
    /// properties instead read and write the field inside the native IL2CPP object.
    /// </summary>
    public sealed class Config_Talent : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public int ID { get => _ID_k__BackingField; set => _ID_k__BackingField = value; }
        public int _TalentID_k__BackingField { get; set; }
        public int _Lv_k__BackingField { get; set; }
        public int _Type_k__BackingField { get; set; }
        public int Type { get => _Type_k__BackingField; set => _Type_k__BackingField = value; }
        public int _Available_k__BackingField { get; set; }
        public int Available { get => _Available_k__BackingField; set => _Available_k__BackingField = value; }
        public string _Name_k__BackingField { get; set; }
        public string Name { get => _Name_k__BackingField; set => _Name_k__BackingField = value; }
        public string _Name_Local_k__BackingField { get; set; }
        public string _Dec_k__BackingField { get; set; }
        public string Dec { get => _Dec_k__BackingField; set => _Dec_k__BackingField = value; }
        public string _Dec_Local_k__BackingField { get; set; }
        public string _WebIcon_k__BackingField { get; set; }
        public string WebIcon { get => _WebIcon_k__BackingField; set => _WebIcon_k__BackingField = value; }
        public string _Icon_k__BackingField { get; set; }
        public int _LvUpCost_k__BackingField { get; set; }
        public int LvUpCost { get => _LvUpCost_k__BackingField; set => _LvUpCost_k__BackingField = value; }
        public bool _IsReget_k__BackingField { get; set; }
        public bool IsReget { get => _IsReget_k__BackingField; set => _IsReget_k__BackingField = value; }
        public int _EndlessMode_k__BackingField { get; set; }
        public int EndlessMode { get => _EndlessMode_k__BackingField; set => _EndlessMode_k__BackingField = value; }
        public int _DemoTwoMode_k__BackingField { get; set; }
        public int DemoTwoMode { get => _DemoTwoMode_k__BackingField; set => _DemoTwoMode_k__BackingField = value; }
        public List<int> _PlayerSelectId_k__BackingField { get; set; }
        public List<int> PlayerSelectId { get => _PlayerSelectId_k__BackingField; set => _PlayerSelectId_k__BackingField = value; }
        public int _BuffID_k__BackingField { get; set; }
        public int BuffID { get => _BuffID_k__BackingField; set => _BuffID_k__BackingField = value; }
        public int _ConditionSetId_k__BackingField { get; set; }
        public int ConditionSetId { get => _ConditionSetId_k__BackingField; set => _ConditionSetId_k__BackingField = value; }
    }

    public sealed class Config_Buff : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public int _EffectConfigId_k__BackingField { get; set; }
        public int EffectConfigId { get => _EffectConfigId_k__BackingField; set => _EffectConfigId_k__BackingField = value; }
        public int _MaxLayerCount_k__BackingField { get; set; }
        public float _BuffDuring_k__BackingField { get; set; }
        public float BuffDuring { get => _BuffDuring_k__BackingField; set => _BuffDuring_k__BackingField = value; }
        public string _Name_k__BackingField { get; set; }
        public string _Name_Local_k__BackingField { get; set; }
        public string _Des_k__BackingField { get; set; }
        public string _Des_Local_k__BackingField { get; set; }
        public bool _IsHide_k__BackingField { get; set; }
    }

    public sealed class Config_Effect : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public string _ConfigName_k__BackingField { get; set; }
        public string ConfigName { get => _ConfigName_k__BackingField; set => _ConfigName_k__BackingField = value; }
        public int _IntValue0_k__BackingField { get; set; }
        public int _IntValue1_k__BackingField { get; set; }
        public float _FloatValue0_k__BackingField { get; set; }
        public List<int> _Items_k__BackingField { get; set; }
        public List<int> _Counts_k__BackingField { get; set; }
        public float _MoveSpeed_k__BackingField { get; set; }
        public float MoveSpeed { get => _MoveSpeed_k__BackingField; set => _MoveSpeed_k__BackingField = value; }
        public int _SatietyMax_k__BackingField { get; set; }
        public int SatietyMax { get => _SatietyMax_k__BackingField; set => _SatietyMax_k__BackingField = value; }
    }

    public sealed class Config_ConditionSet : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public string _Source_k__BackingField { get; set; }
        public List<int> _TalentNeed_k__BackingField { get; set; }
        public List<int> TalentNeed { get => _TalentNeed_k__BackingField; set => _TalentNeed_k__BackingField = value; }
        public List<int> _NeedFurnitureObtainable_k__BackingField { get; set; }
        public int _SurvivalToDay_k__BackingField { get; set; }
        public int SurvivalToDay { get => _SurvivalToDay_k__BackingField; set => _SurvivalToDay_k__BackingField = value; }
    }

    public sealed class Config_RandomGroup : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public List<int> _IdList_k__BackingField { get; set; }
        public List<int> _CountList_k__BackingField { get; set; }
    }

    public sealed class Config_DailyRandom : Il2CppObjectBase
    {
        public int _Day_k__BackingField { get; set; }
        public List<int> _RandomPlanID_k__BackingField { get; set; }
        public List<int> RandomPlanID { get => _RandomPlanID_k__BackingField; set => _RandomPlanID_k__BackingField = value; }
        public List<int> _RandomAmount_k__BackingField { get; set; }
        public List<int> RandomAmount { get => _RandomAmount_k__BackingField; set => _RandomAmount_k__BackingField = value; }
    }

    public sealed class Config_GlobalSetting : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public int _Params1_k__BackingField { get; set; }
    }

    public sealed class Config_Item : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public string _ItemName_k__BackingField { get; set; }
        public string ItemName { get => _ItemName_k__BackingField; set => _ItemName_k__BackingField = value; }
        public string _WebIcon_k__BackingField { get; set; }
        public string WebIcon { get => _WebIcon_k__BackingField; set => _WebIcon_k__BackingField = value; }
        public string _Icon_k__BackingField { get; set; }
        public string Icon { get => _Icon_k__BackingField; set => _Icon_k__BackingField = value; }
        public int _Life_k__BackingField { get; set; }
        public int Life { get => _Life_k__BackingField; set => _Life_k__BackingField = value; }
        public int _BagLimit_k__BackingField { get; set; }
    }

    public sealed class Config_PlayerSelect : Il2CppObjectBase
    {
        public int _ID_k__BackingField { get; set; }
        public string _Name_k__BackingField { get; set; }
        public string Name { get => _Name_k__BackingField; set => _Name_k__BackingField = value; }
        public string _Name_Local_k__BackingField { get; set; }
    }

    public sealed class CustomCache : Il2CppObjectBase
    {
        public Dictionary<string, string> _EnglishLanguageMap_k__BackingField { get; set; }
        public Dictionary<string, string> _ChineseLanguageMap_k__BackingField { get; set; }
        /// <summary>The map of the language the game shows, one of the two.</summary>
        public Dictionary<string, string> _LanguageMap_k__BackingField { get; set; }
    }

    public sealed class ConfigManager : Il2CppObjectBase
    {
        public Dictionary<int, Config_Talent> _Config_Talent_Dict { get; set; } = new();
        public Dictionary<int, Config_Buff> _Config_Buff_Dict { get; set; } = new();
        public Dictionary<int, Config_Effect> _Config_Effect_Dict { get; set; } = new();
        public Dictionary<int, Config_ConditionSet> _Config_ConditionSet_Dict { get; set; } = new();
        public Dictionary<int, Config_RandomGroup> _Config_RandomGroup_Dict { get; set; } = new();
        /// <summary>Keyed by day.</summary>
        public Dictionary<int, Config_DailyRandom> _Config_DailyRandom_Dict { get; set; } = new();
        public Dictionary<int, Config_GlobalSetting> _Config_GlobalSetting_Dict { get; set; } = new();
        public Dictionary<int, Config_Item> _Config_Item_Dict { get; set; } = new();
        public Dictionary<int, Config_PlayerSelect> _Config_PlayerSelect_Dict { get; set; } = new();
        public CustomCache _customCache_k__BackingField { get; set; } = new();

        /// <summary>The character of the run; the toolkit and rewards read it.</summary>
        public static int CurrentPlayerSelectId { get; set; } = 1;

        public static int GetCurrentPlayerSelectId() => CurrentPlayerSelectId;

        /// <summary>The day's draw: that day's row, or the last day's for a later day.</summary>
        public Config_DailyRandom GetDailyRandomConfig(int day)
        {
            var known = _Config_DailyRandom_Dict.Keys.Where(key => key <= day).DefaultIfEmpty(0).Max();
            return _Config_DailyRandom_Dict.TryGetValue(known, out var row) ? row : null;
        }

        public Config_Talent Get_Config_Talent(int id) => _Config_Talent_Dict.TryGetValue(id, out var row) ? row : null;

        public Config_Item Get_Config_Item(int id) => _Config_Item_Dict.TryGetValue(id, out var row) ? row : null;

        /// <summary>Loads every table from the data file, in the language named, and makes this the game's.</summary>
        public static ConfigManager Load(string dataFile, bool chinese = false)
        {
            using var data = JsonDocument.Parse(File.ReadAllText(dataFile));
            var root = data.RootElement;
            var config = new ConfigManager();
            Fill(config._Config_Talent_Dict, root, "talents", "ID");
            Fill(config._Config_Buff_Dict, root, "buffs", "ID");
            Fill(config._Config_Effect_Dict, root, "effects", "ID");
            Fill(config._Config_ConditionSet_Dict, root, "conditions", "ID");
            Fill(config._Config_RandomGroup_Dict, root, "pools", "ID");
            Fill(config._Config_DailyRandom_Dict, root, "days", "Day");
            Fill(config._Config_GlobalSetting_Dict, root, "settings", "ID");
            Fill(config._Config_Item_Dict, root, "items", "ID");
            Fill(config._Config_PlayerSelect_Dict, root, "characters", "ID");
            var cache = config._customCache_k__BackingField;
            cache._EnglishLanguageMap_k__BackingField = Texts(root.GetProperty("english"));
            cache._ChineseLanguageMap_k__BackingField = Texts(root.GetProperty("chinese"));
            cache._LanguageMap_k__BackingField = chinese ? cache._ChineseLanguageMap_k__BackingField : cache._EnglishLanguageMap_k__BackingField;
            Singletons.Set(config);
            return config;
        }

        private static void Fill<T>(Dictionary<int, T> table, JsonElement root, string name, string key) where T : new()
        {
            foreach (var item in root.GetProperty(name).EnumerateArray())
            {
                var row = new T();
                foreach (var column in item.EnumerateObject())
                {
                    var property = typeof(T).GetProperty($"_{column.Name}_k__BackingField")
                        ?? throw new InvalidDataException($"{typeof(T).Name} has no column {column.Name}");
                    property.SetValue(row, Value(property.PropertyType, column.Value));
                }
                table[item.GetProperty(key).GetInt32()] = row;
            }
        }

        private static object Value(Type type, JsonElement value)
        {
            if (type == typeof(List<int>))
            {
                var list = new List<int>();
                foreach (var number in value.EnumerateArray()) list.Add(number.GetInt32());
                return list;
            }
            return value.Deserialize(type);
        }

        private static Dictionary<string, string> Texts(JsonElement texts)
        {
            var map = new Dictionary<string, string>();
            foreach (var text in texts.EnumerateObject()) map[text.Name] = text.Value.GetString();
            return map;
        }
    }

    /// <summary>The game's constants and the settings it reads from its tables.</summary>
    public static class GameKey
    {
        public const int Key_GlobalSetting_RefreshSurvivalCost = 101;
        /// <summary>Coin rate units per 1 (100%).</summary>
        public const float Attr_ScalingRatio = 10000f;
        public const string Text_LogicAdapter_1 = "Text_LogicAdapter_1";

        /// <summary>The refresh cost in force; 0 until set, when the table's is used.</summary>
        public static int _GlobalSetting_RefreshSurvivalCost;

        public static int GlobalSetting_RefreshSurvivalCost =>
            Singletons.Get<ConfigManager>()?._Config_GlobalSetting_Dict is { } table && table.TryGetValue(Key_GlobalSetting_RefreshSurvivalCost, out var row)
                ? row._Params1_k__BackingField : 0;

        /// <summary>The cost a refresh charges now.</summary>
        public static int RefreshCost => _GlobalSetting_RefreshSurvivalCost > 0 ? _GlobalSetting_RefreshSurvivalCost : GlobalSetting_RefreshSurvivalCost;

        /// <summary>The run's modes: a row marked for a mode is left out while that mode is on.</summary>
        public static bool IsDemoTwo { get; set; }
        public static bool IsEndless { get; set; }

        public static bool IsRowBlockedInDemoTwo(int mode) => IsDemoTwo && mode == 1;

        public static bool IsRowBlockedInEndless(int mode) => IsEndless && mode == 1;
    }

    public enum AttrName { Attr_Rate_Coin }

    public enum EnumNotify_Common { SurvivalPointUpdated }

    /// <summary>The game's global notices; the host prints them.</summary>
    public static class EventDispatcherTools
    {
        public static event Action<EnumNotify_Common, object> Notified;

        public static void NotifyGlobal(EnumNotify_Common notice, object value) => Notified?.Invoke(notice, value);
    }

    public static class ConstantTextTools
    {
        /// <summary>The key's text in the language the game shows, or null.</summary>
        public static string GetLocalText(string key) =>
            Singletons.Get<ConfigManager>()?._customCache_k__BackingField?._LanguageMap_k__BackingField is { } map && map.TryGetValue(key, out var text)
                ? text : null;
    }
}
