/*
 * Presents BepInEx config entries as menu rows and changes them from text. Rows builds one
 * SettingRow per entry, in entry order, carrying its kind, current value text, int range, enum
 * names, description in the chosen language, and restart and visibility flags. Set finds an entry
 * by its "Section.Key" key, parses the text for the entry's type and writes it. Visibility is read
 * from other entries' current values, so each Rows call reflects the values at that moment.
 */
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// <summary>The mod's config entries as rows for the menu, and setting them by key.</summary>
internal sealed class SettingsBoard
{
    /// <summary>
    /// An entry whose tags contain this string is flagged as needing a restart.
    /// </summary>
    private const string RestartTag = "ModManager.Restart";
    /// <summary>
    /// Followed by another entry's key; the row is hidden while that entry is a bool set to false.
    /// </summary>
    private const string ShowWhenTag = "ModManager.ShowWhen=";

    private readonly System.Collections.Generic.IReadOnlyList<ConfigEntryBase> _entries;

    public SettingsBoard(System.Collections.Generic.IReadOnlyList<ConfigEntryBase> entries) => _entries = entries;

    public System.Collections.Generic.IReadOnlyList<SettingRow> Rows(Language language)
        => _entries.Select(entry => Row(entry, language)).ToList();

    /// <summary>null on success, otherwise the reason. An enum takes its own names.</summary>
    public string Set(string key, string text)
    {
        // Keys are compared exactly, and the first matching entry wins.
        ConfigEntryBase entry = _entries.FirstOrDefault(entry => KeyOf(entry) == key);
        if (entry == null)
            return "no setting named " + key;

        object value = Parse(entry.SettingType, text);
        if (value == null)
            return text + " is not a value " + key + " can take";

        entry.BoxedValue = value;
        return null;
    }

    private SettingRow Row(ConfigEntryBase entry, Language language)
    {
        System.Type type = entry.SettingType;
        // Only bool and enum types are told apart; every other type becomes an Int row.
        SettingKind kind = type == typeof(bool) ? SettingKind.Bool
            : type.IsEnum ? SettingKind.Choice : SettingKind.Int;
        // Min and max are taken only from an int range, and are 0 and 0 otherwise.
        var range = entry.Description.AcceptableValues as AcceptableValueRange<int>;
        object[] tags = entry.Description.Tags ?? System.Array.Empty<object>();
        // The first line is the English text and the second the Chinese, so "A\nB" gives "B" for
        // Chinese and "A" otherwise; with no second line both get the first.
        string[] parts = (entry.Description.Description ?? "").Split('\n');

        return new SettingRow(KeyOf(entry), entry.Definition.Section, entry.Definition.Key, kind, ValueText(entry),
            range != null ? range.MinValue : 0, range != null ? range.MaxValue : 0,
            type.IsEnum ? System.Enum.GetNames(type) : System.Array.Empty<string>(),
            language == Language.Chinese && parts.Length > 1 ? parts[1] : parts[0],
            tags.Contains(RestartTag), IsShown(tags));
    }

    private bool IsShown(object[] tags)
    {
        foreach (string tag in tags.OfType<string>().Where(tag => tag.StartsWith(ShowWhenTag, System.StringComparison.Ordinal)))
        {
            string key = tag.Substring(ShowWhenTag.Length);
            // A key that matches no entry, or an entry that is not a bool, leaves the row shown.
            if (_entries.FirstOrDefault(entry => KeyOf(entry) == key)?.BoxedValue is bool shown && !shown)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Section "Shop" and key "Reset" give "Shop.Reset".
    /// </summary>
    private static string KeyOf(ConfigEntryBase entry) => entry.Definition.Section + "." + entry.Definition.Key;

    /// <summary>Invariant, because BepInEx prints with the current thread's culture.</summary>
    private static string ValueText(ConfigEntryBase entry) => entry.BoxedValue switch
    {
        bool value => value ? "true" : "false",
        int value => value.ToString(CultureInfo.InvariantCulture),
        var value => value?.ToString() ?? ""
    };

    /// <summary>null when the text does not fit, which the caller refuses.</summary>
    private static object Parse(System.Type type, string text)
    {
        if (type == typeof(bool))
            return bool.TryParse(text, out bool value) ? value : null;
        if (type == typeof(int))
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        // Only an exact, case-sensitive enum name is accepted, so a number or a differently cased
        // name is refused.
        return type.IsEnum && System.Enum.GetNames(type).Contains(text) ? System.Enum.Parse(type, text) : null;
    }
}
