/*
 * Treats a game row's properties named like auto-property backing fields ("_Name_k__BackingField")
 * as named fields. It copies them between rows, reads them into FieldSet lists, tests a row for
 * blankness, formats it for the menu, and gets or sets one field by its short name. Single-field
 * access goes through Find, which caches the PropertyInfo per row type and name. Set converts a
 * FieldValue to the property's type and returns a mismatch as text instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

internal static class RowFields
{
    /// <summary>
    /// The short name is what lies between the leading "_" and this suffix: "_ID_k__BackingField"
    /// is 19 long, so Substring(1, 19 - 1 - 16) gives "ID".
    /// </summary>
    private const string Suffix = "_k__BackingField";
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance;
    /// <summary>
    /// Keyed by row type and short name; a null result is cached too, so a field that a type lacks
    /// is looked up only once.
    /// </summary>
    private static readonly Dictionary<(System.Type Type, string Field), PropertyInfo> Found
        = new Dictionary<(System.Type, string), PropertyInfo>();

    public static void CopyAll(object from, object to)
    {
        // Iterates to's properties but reads each from from, so from must be of to's type or
        // derive from it, or GetValue throws.
        foreach (PropertyInfo property in to.GetType().GetProperties(Instance))
        {
            if (IsField(property) && property.CanRead && property.CanWrite)
                property.SetValue(to, property.GetValue(from));
        }
    }

    public static List<FieldSet> ReadAll(object row)
    {
        var fields = new List<FieldSet>();
        foreach (PropertyInfo property in row.GetType().GetProperties(Instance))
        {
            if (!IsField(property) || !property.CanRead)
                continue;
            // ToValue returns null for types it does not map, such as string lists, so those
            // fields are left out.
            FieldValue value = ToValue(property.GetValue(row));
            if (value != null)
                fields.Add(new FieldSet(property.Name.Substring(1, property.Name.Length - 1 - Suffix.Length), value));
        }
        return fields;
    }

    /// <summary>The row with ID and Source set aside: true when every other field is empty.</summary>
    public static bool IsBlank(object row)
    {
        foreach (PropertyInfo property in row.GetType().GetProperties(Instance))
        {
            if (!IsField(property) || !property.CanRead || property.Name == "_ID_k__BackingField" || property.Name == "_Source_k__BackingField")
                continue;
            if (!IsEmpty(property.GetValue(row)))
                return false;
        }
        // Also reached when the type has no fields beyond ID and Source.
        return true;
    }

    /// <summary>Every value a row sets, for the menu to show, except the fields named in skip.</summary>
    public static List<string> Describe(object row, ISet<string> skip)
    {
        var lines = new List<string>();
        foreach (PropertyInfo property in row.GetType().GetProperties(Instance))
        {
            if (!IsField(property) || !property.CanRead)
                continue;
            string name = property.Name.Substring(1, property.Name.Length - 1 - Suffix.Length);
            object value = property.GetValue(row);
            // Zero, false, empty text and empty lists are skipped, so a row that sets nothing
            // yields an empty list.
            if (skip.Contains(name) || IsEmpty(value))
                continue;
            lines.Add(name + ": " + Shown(value));
        }
        return lines;
    }

    /// <summary>
    /// Lists are joined with ", ", flags read yes or no, and numbers use invariant culture, so 1.5
    /// never prints as 1,5.
    /// </summary>
    private static string Shown(object value) => value switch
    {
        Il2CppSystem.Collections.Generic.List<int> list => string.Join(", ", ToArray(list)),
        Il2CppSystem.Collections.Generic.List<string> words => string.Join(", ", Enumerable.Range(0, words.Count).Select(i => words[i])),
        bool flag => flag ? "yes" : "no",
        System.IFormattable number => number.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    /// <summary>
    /// Any other type is empty only when it has an int Count of zero; a type without Count is never
    /// empty.
    /// </summary>
    private static bool IsEmpty(object value) => value switch
    {
        null => true,
        int number => number == 0,
        long number => number == 0,
        float number => number == 0f,
        double number => number == 0.0,
        bool flag => !flag,
        string text => text.Length == 0,
        _ => value.GetType().GetProperty("Count")?.GetValue(value) is int count && count == 0
    };

    private static FieldValue ToValue(object value) => value switch
    {
        int number => new FieldValue.Number(number),
        long number => new FieldValue.Number(number),
        float number => new FieldValue.Number(number),
        double number => new FieldValue.Number(number),
        bool flag => new FieldValue.Flag(flag),
        string text => new FieldValue.Text(text),
        Il2CppSystem.Collections.Generic.List<int> numbers => new FieldValue.Numbers(ToArray(numbers)),
        _ => null
    };

    private static int[] ToArray(Il2CppSystem.Collections.Generic.List<int> list)
    {
        var values = new int[list.Count];
        for (int i = 0; i < values.Length; i++)
            values[i] = list[i];
        return values;
    }

    /// <summary>
    /// Returns the raw value, lists included, and null both when the field is missing and when its
    /// value is null.
    /// </summary>
    public static object Get(object row, string field) => Find(row.GetType(), field)?.GetValue(row);

    /// <summary>What this row wrote, with a list's entries joined with commas.</summary>
    public static object Reported(object row, string field)
    {
        // Unlike Shown, this joins with a bare comma, so a list 1, 2, 3 reports as "1,2,3"; other
        // values pass through as they are.
        var value = Get(row, field);
        return value switch
        {
            Il2CppSystem.Collections.Generic.List<int> list => string.Join(",", ToArray(list)),
            Il2CppSystem.Collections.Generic.List<string> words => string.Join(",", Enumerable.Range(0, words.Count).Select(i => words[i])),
            _ => value
        };
    }

    /// <summary>
    /// Writes value with no conversion, so it can put back what Get returned; a missing field does
    /// nothing.
    /// </summary>
    public static void Restore(object row, string field, object value) => Find(row.GetType(), field)?.SetValue(row, value);

    /// <summary>null on success, otherwise the reason, which names the value and the field.</summary>
    public static string Set(object row, string field, FieldValue value)
    {
        var property = Find(row.GetType(), field);
        if (property == null)
            return row.GetType().Name + " has no field " + field;

        // On a null result the field keeps its old value.
        object converted = Convert(property.PropertyType, value);
        if (converted == null)
            return $"{field} on {row.GetType().Name} cannot hold {Describe(value)}";
        property.SetValue(row, converted);
        return null;
    }

    /// <summary>null when the value does not fit the field: a number where a word belongs, or a
    /// fraction for a whole number.</summary>
    private static object Convert(System.Type type, FieldValue value) => (value, type) switch
    {
        (FieldValue.Number number, _) when type == typeof(int) => RewardFile.AsWhole(number.Value),
        (FieldValue.Number number, _) when type == typeof(long) => RewardFile.AsWhole(number.Value) is int whole ? (object)(long)whole : null,
        (FieldValue.Number number, _) when type == typeof(float) => (float)number.Value,
        (FieldValue.Number number, _) when type == typeof(double) => number.Value,
        (FieldValue.Flag flag, _) when type == typeof(bool) => flag.Value,
        (FieldValue.Text text, _) when type == typeof(string) => text.Value,
        (FieldValue.Numbers list, _) when type == typeof(Il2CppSystem.Collections.Generic.List<int>) => ToList(list.Values),
        _ => null
    };

    private static Il2CppSystem.Collections.Generic.List<int> ToList(System.Collections.Generic.IReadOnlyList<int> values)
    {
        var list = new Il2CppSystem.Collections.Generic.List<int>();
        foreach (int value in values)
            list.Add(value);
        return list;
    }

    private static string Describe(FieldValue value) => value switch
    {
        FieldValue.Number number => number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        FieldValue.Text text => "\"" + text.Value + "\"",
        FieldValue.Flag flag => flag.Value ? "true" : "false",
        FieldValue.Numbers => "a list of numbers",
        _ => "that value"
    };

    private static PropertyInfo Find(System.Type type, string field)
    {
        if (Found.TryGetValue((type, field), out var cached))
            return cached;

        // field is the short name, so "ID" looks up "_ID_k__BackingField" among public instance
        // properties.
        PropertyInfo property = type.GetProperty("_" + field + Suffix, Instance);
        Found[(type, field)] = property;
        return property;
    }

    /// <summary>
    /// Both checks are ordinal, so only exact-case names count.
    /// </summary>
    private static bool IsField(PropertyInfo property)
        => property.Name.StartsWith("_", System.StringComparison.Ordinal) && property.Name.EndsWith(Suffix, System.StringComparison.Ordinal);
}
