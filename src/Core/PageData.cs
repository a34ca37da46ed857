/*
 * Turns the plugin's state into JSON text and wraps it in JavaScript calls on the screens'
 * window.__slmorerewards object, so the screens only draw what they are given. Each ...Call method
 * builds its body with the matching body method and wraps it. The && guard makes the call do
 * nothing while that object is not yet defined on the page. Every string value passes through
 * AppendText, which escapes it for JSON and for an HTML script context. Shop rows are first
 * gathered into one ShopJson, and both the shop call and the bare shop body come from that value.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MoreRewards.Core;

/// The JSON the plugin hands the screens. C# owns the choices and formatting, so the HTML
/// never decodes a number, price, description, or title.
public static class PageData
{
    /// Clears the screen’s copy.
    public const string OffCall = "window.__slmorerewards && window.__slmorerewards.off()";

    public static string SetupCall(PageSetup setup)
    {
        return "window.__slmorerewards && window.__slmorerewards.setup(" + Setup(setup) + ")";
    }

    /// <summary>
    /// Takes the same arguments as Shop. The only difference is that the result comes back already
    /// wrapped in the screen call.
    /// </summary>
    public static string ShopCall(IReadOnlyList<ShopRow> rows, int points, int? leftToday, int rise, Language language)
    {
        return ShopOf(rows).Call(points, leftToday, rise, language);
    }

    public static string BansCall(IReadOnlyList<BanRow> rows, int refundPercent, Language language)
    {
        return "window.__slmorerewards && window.__slmorerewards.bans(" + Bans(rows, refundPercent, language) + ")";
    }

    public static string SettingsCall(IReadOnlyList<SettingRow> rows, Language language)
    {
        return "window.__slmorerewards && window.__slmorerewards.settings(" + Settings(rows, language) + ")";
    }

    public static string ToastCall(string text)
    {
        return "window.__slmorerewards && window.__slmorerewards.toast(" + Text(text) + ")";
    }

    /// The host page’s settings, one copy for either host page.
    public static string Setup(PageSetup setup)
    {
        // Keys are written in a fixed order, and every string goes through Text. Numbers are
        // appended bare, and flags are written as true or false.
        ScreenSettings screen = setup.Settings;
        StringBuilder json = new("{");
        json.Append("\"lang\":").Append(Text(LanguageCode(setup.Language)));
        json.Append(",\"maxLocked\":").Append(screen.MaxLocked);
        json.Append(",\"gamePin\":").Append(setup.GamePin);
        // Only each held extra's Id is written, joined by commas inside a JSON array.
        json.Append(",\"extras\":[").Append(string.Join(",", setup.Extras.Select(held => held.Id))).Append(']');
        json.Append(",\"ban\":").Append(Flag(screen.BanButton));
        json.Append(",\"banCost\":").Append(screen.BanCost);
        json.Append(",\"labels\":").Append(Flag(screen.Labels));
        json.Append(",\"cashOut\":").Append(screen.CashOut);
        json.Append(",\"shop\":").Append(Flag(screen.ShopEnabled));
        json.Append(",\"shopIncrease\":").Append(screen.ShopIncrease);
        // Sends the enum member's name in lowercase, so renaming a member changes the value the
        // screen receives.
        json.Append(",\"shopReset\":").Append(Text(screen.ShopReset.ToString().ToLowerInvariant()));
        // Uses the invariant culture, so the decimal mark is always a dot even under a comma
        // locale, which would otherwise break the JSON. Up to four decimals are kept and trailing
        // zeros are dropped: 0.05 gives 0.05 and 1.0 gives 1.
        json.Append(",\"rate\":").Append(setup.InterestRate.ToString("0.####", CultureInfo.InvariantCulture));
        json.Append(",\"cap\":").Append(setup.InterestCap);
        // Permanent lives are left out, so the map holds only timed entries, keyed by the entry's
        // key as it stands, with each value given in seconds.
        json.Append(",\"life\":{")
            .Append(string.Join(",", setup.Lives
                .Where(entry => entry.Value != RewardLife.Permanent)
                .Select(entry => "\"" + entry.Key + "\":" + entry.Value.Seconds)))
            .Append('}');
        return json.Append('}').ToString();
    }

    public static string Shop(IReadOnlyList<ShopRow> rows, int points, int? leftToday, int rise, Language language)
    {
        return ShopOf(rows).Body(points, leftToday, rise, language);
    }

    private static ShopJson ShopOf(IReadOnlyList<ShopRow> rows)
    {
        ShopJson json = new();
        foreach (ShopRow row in rows)
            json.Add(row);

        return json;
    }

    public static string Bans(IReadOnlyList<BanRow> rows, int refundPercent, Language language)
    {
        // Writes one refund percent for the whole list plus a per-row refund. Each row's Head
        // becomes its id, and its names become an escaped string array.
        return $"{{\"lang\":{Text(LanguageCode(language))},\"refund\":{refundPercent}" +
               ",\"rows\":[" + string.Join(",", rows.Select(row =>
                   $"{{\"id\":{row.Head},\"names\":[{string.Join(",", row.Names.Select(Text))}]" +
                   $",\"refund\":{row.Refund}}}")) + "]}";
    }

    public static string Settings(IReadOnlyList<SettingRow> rows, Language language)
    {
        return $"{{\"lang\":{Text(LanguageCode(language))},\"rows\":[" +
               string.Join(",", rows.Select(Setting)) + "]}";
    }

    /// <summary>
    /// A null text is written as the empty JSON string "".
    /// </summary>
    public static string Text(string text)
    {
        return AppendText(new StringBuilder(), text).ToString();
    }

    internal static StringBuilder AppendText(StringBuilder json, string text)
    {
        json.Append('"');
        string value = text ?? "";
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            switch (c)
            {
                case '"': json.Append("\\\""); break;
                case '\\': json.Append("\\\\"); break;
                case '\n': json.Append("\\n"); break;
                case '\r': json.Append("\\r"); break;
                case '\t': json.Append("\\t"); break;
                case '<': json.Append("\\u003c"); break;
                default:
                    if (c < 0x20 || c == 0x2028 || c == 0x2029)
                        json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        json.Append(c);
                    break;
            }
        }

        return json.Append('"');
    }

    internal static void AppendRow(StringBuilder json, ShopRow row)
    {
        json.Append("{\"id\":").Append(row.Id.ToString(CultureInfo.InvariantCulture));
        AppendText(json.Append(",\"name\":"), row.Name);
        AppendText(json.Append(",\"desc\":"), row.Desc);
        AppendText(json.Append(",\"icon\":"), row.Icon);
        json.Append(",\"cost\":").Append(row.Cost.ToString(CultureInfo.InvariantCulture));
        json.Append(",\"price\":").Append(row.Price.ToString(CultureInfo.InvariantCulture));
        // A missing reason is sent as JSON null rather than "", so the screen can tell "no reason"
        // apart from an empty one.
        if (row.Why is null)
            json.Append(",\"why\":null");
        else
            AppendText(json.Append(",\"why\":"), row.Why);

        // Life is sent as its seconds count, matching the units of the life map in Setup.
        json.Append(",\"life\":").Append(row.Life.Seconds.ToString(CultureInfo.InvariantCulture));
        AppendText(json.Append(",\"cat\":"), row.Category);
        json.Append(",\"early\":").Append(Flag(row.IsEarly))
            .Append('}');
    }

    private static string Setting(SettingRow row)
    {
        // Value is always sent as a string, whatever Kind is. Min and max are appended as bare
        // numbers, and Kind goes out as its lowercase enum name.
        return "{" +
               "\"key\":" + Text(row.Key) +
               ",\"section\":" + Text(row.Section) +
               ",\"name\":" + Text(row.Name) +
               ",\"kind\":" + Text(row.Kind.ToString().ToLowerInvariant()) +
               ",\"value\":" + Text(row.Value) +
               ",\"min\":" + row.Min +
               ",\"max\":" + row.Max +
               ",\"options\":[" + string.Join(",", row.Options.Select(Text)) + "]" +
               ",\"desc\":" + Text(row.Desc) +
               ",\"restart\":" + Flag(row.IsRestart) +
               ",\"shown\":" + Flag(row.IsShown) +
               "}";
    }

    private static string Flag(bool value)
    {
        return value ? "true" : "false";
    }

    internal static string LanguageCode(Language language)
    {
        // Only Chinese maps to zh; every other language falls back to en.
        return language == Language.Chinese ? "zh" : "en";
    }
}
