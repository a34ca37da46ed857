/*
 * Turns the game's reward data into JavaScript calls for the rewards page, and vets a saved
 * rewards file before it is written. DataCall builds one JSON object through WriteData, which
 * passes a single Utf8JsonWriter to the Write helpers; each helper must close every object and
 * array it opens, in order. BuiltInCall and SavedCall send smaller payloads, and every call is
 * wrapped in a guarded window.__slmrRewards call. Verb strips Prefix from a page message, leaving
 * a verb such as Load or Save. CheckSave either refuses a saved body with RewardFile's problems or
 * returns it indented.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ExiledToolkit.Web;
namespace MoreRewards.Core;

public static class RewardsPage
{
    /// <summary>
    /// Every message from the page starts with this, and Verb removes it:
    /// "slmod|morerewards|rewards|save|{…}" becomes "save|{…}".
    /// </summary>
    public const string Prefix = "slmod|morerewards|rewards|";

    public const string Load = "load";
    /// <summary>
    /// Ends in a bar because the message body follows the verb.
    /// </summary>
    public const string Save = "save|";
    public const string NoScript = "noscript";

    /// <summary>
    /// Unprefixed removes this from level scripts and template keys before they reach the page;
    /// text that lacks it is sent unchanged.
    /// </summary>
    private const string ScriptPrefix = "Buff/";

    /// The key of the reward lists, and the icon group of the rewards.
    private const string RewardIcons = "rewards";

    /// <summary>
    /// Drops the gateway's prefix, leaving the verb and its body. Anything
    /// else passes through unchanged.
    /// </summary>
    public static string Verb(string message) =>
        message.StartsWith(Prefix, StringComparison.Ordinal)
            ? message[Prefix.Length..]
            : message;

    /// <summary>
    /// The call that hands the page its data, with the reward file as it
    /// currently is.
    /// </summary>
    public static string DataCall(
        GameSnapshot game,
        string? fileText,
        IReadOnlyList<string> startProblems,
        BuiltInRewards builtIn,
        int cards = 3)
    {
        // Missing file text becomes a single problem and is not parsed; otherwise the problems
        // come from RewardFile.Parse.
        IReadOnlyList<string> fileProblems = fileText is null
            ? ["the rewards file could not be read"]
            : RewardFile.Parse(fileText).Problems;
        // File problems come first, then start problems; Distinct keeps the first copy of a
        // repeated message, so one reported by both lists appears once, at its file position.
        List<string> problems = fileProblems.Concat(startProblems).Distinct().ToList();

        // The leading window.__slmrRewards&& short-circuits, so the call does nothing when the
        // page has not set up its handler object.
        return $"window.__slmrRewards&&window.__slmrRewards.data(" +
            Json(writer =>
            {
                WriteData(writer, game, fileText, problems, builtIn, cards);
            }) + ")";
    }

    /// <summary>
    /// The call that hands the page the built-in reward lists.
    /// </summary>
    public static string BuiltInCall(BuiltInRewards builtIn) =>
        "window.__slmrRewards&&window.__slmrRewards.builtIn(" + Json(writer =>
        {
            // WriteBuiltIn writes bare properties, so this call supplies the enclosing object and
            // the page receives only builtIn and extraIds.
            writer.WriteStartObject();
            WriteBuiltIn(writer, builtIn);
            writer.WriteEndObject();
        }) + ")";

    /// <summary>The call that reports whether a save went through, with its message.</summary>
    public static string SavedCall(bool isSaved, string message) =>
        $"window.__slmrRewards&&window.__slmrRewards.saved({(isSaved ? "true" : "false")}," +
        $"{JsText.Literal(message)})";

    /// <summary>
    /// Reads a save before it is written.
    /// </summary>
    /// <remarks>
    /// A file with problems is refused; any other is written back indented.
    /// </remarks>
    public static SaveCheck CheckSave(string json)
    {
        // Only RewardFile.Parse decides whether the save is accepted; the reformatting below runs
        // only when it reports no problems.
        var parsed = RewardFile.Parse(json);
        if (parsed.Problems.Count > 0)
            return new SaveCheck.Refused(parsed.Problems);

        using JsonDocument document = JsonDocument.Parse(json, Forgiving);
        using MemoryStream bytes = new();
        // The writer is disposed at the end of this using statement, which flushes it, so bytes
        // holds the full text before it is read below.
        using (Utf8JsonWriter writer = new(bytes, new JsonWriterOptions
        {
            Indented = true,
            // Keeps non-ASCII text, such as Chinese names, unescaped.
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
            document.RootElement.WriteTo(writer);

        // The added newline makes the written file end with a line break.
        return new SaveCheck.Write(Encoding.UTF8.GetString(bytes.ToArray())
            + Environment.NewLine);
    }

    /// <summary>
    /// A reward's icon as the page wants it: with its leading <c>../</c>
    /// segments dropped.
    /// </summary>
    public static string FromRoot(string webIcon)
    {
        // Only leading segments are removed: "../../Icons/a.png" becomes "Icons/a.png", while
        // "Icons/../a.png" stays as it is.
        string icon = webIcon;
        while (icon.StartsWith("../", StringComparison.Ordinal))
            icon = icon[3..];
        return icon;
    }

    private static void WriteData(
        Utf8JsonWriter writer,
        GameSnapshot game,
        string? fileText,
        IReadOnlyList<string> problems,
        BuiltInRewards builtIn,
        int cards)
    {
        // Properties go out in this order: windPower, cards, builtIn, extraIds, game, templates,
        // pools, characters, days, poolSizes, icons, file, problems.
        writer.WriteStartObject();
        // True whenever the wind pack text exists, even if RewardsOf cannot parse it and it adds
        // no rewards.
        writer.WriteBoolean("windPower", builtIn.Wind is not null);
        writer.WriteNumber("cards", cards);
        WriteBuiltIn(writer, builtIn);

        writer.WriteStartArray("game");
        // Rewards are sorted by id, so the page gets a stable order whatever order the game holds
        // them in.
        foreach (GameReward reward in game.Rewards.OrderBy(reward => reward.Id))
            WriteReward(writer, reward);
        writer.WriteEndArray();

        writer.WriteStartObject("templates");
        // Template keys lose ScriptPrefix and are sorted ordinally after that; each template's
        // values go through the same filtering in WriteValue as level values.
        foreach ((string config, IReadOnlyList<FieldSet> values) in game.Templates
            .Select(pair => (Unprefixed(pair.Key), pair.Value))
            .OrderBy(pair => pair.Item1, StringComparer.Ordinal))
        {
            writer.WriteStartObject(config);
            foreach (FieldSet assignment in values)
                WriteValue(writer, assignment);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();

        writer.WriteStartArray("pools");
        // Pools are deduplicated and sorted ascending: 3, 1, 3 goes out as [1, 3].
        foreach (int pool in game.Pools.Distinct().OrderBy(pool => pool))
            writer.WriteNumberValue(pool);
        writer.WriteEndArray();

        WriteCharacters(writer, game.Characters);
        WriteDays(writer, game.Days);

        writer.WriteStartObject("poolSizes");
        // JSON property names must be strings, and the invariant culture keeps the number's text
        // the same in every culture.
        foreach ((int pool, int size) in game.PoolSizes.OrderBy(pair => pair.Key))
            writer.WriteNumber(pool.ToString(CultureInfo.InvariantCulture), size);
        writer.WriteEndObject();

        writer.WriteStartArray("icons");
        foreach ((string group, GameIcon icon) in IconChoices(game))
            WriteIcon(writer, group, icon);
        writer.WriteEndArray();

        // The name is written separately because WriteFile writes only a value, which may be null.
        writer.WritePropertyName("file");
        WriteFile(writer, fileText);
        writer.WriteStartArray("problems");
        foreach (string problem in problems)
            writer.WriteStringValue(problem);
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    /// <summary>
    /// Each distinct icon a reward can name, out of every one the game uses,
    /// as the choices the page offers and their folder.
    /// </summary>
    /// <remarks>
    /// The reward folder first, so an icon both could express is kept from it.
    /// </remarks>
    private static IEnumerable<(string Group, GameIcon Icon)> IconChoices(GameSnapshot game)
    {
        // Holds the icon paths already emitted, so each path is offered once, under the first
        // group that produced it.
        HashSet<string> seen = new(StringComparer.Ordinal);

        // Every reward icon goes under the reward group, whatever folder it sits in, and rewards
        // are listed by id.
        IEnumerable<(string Group, GameIcon Icon)> rewards = game.Rewards
            .OrderBy(reward => reward.Id)
            .Select(reward => (RewardIcons, new GameIcon(FromRoot(reward.WebIcon), reward.Icon)));
        // Item icons are grouped by folder and ordered by folder name; OrderBy is stable, so items
        // in the same folder keep the game's order.
        IEnumerable<(string Group, GameIcon Icon)> items = game.Items
            .Select(item => new GameIcon(FromRoot(item.WebIcon), item.Icon))
            .Select(icon => (Group: Folder(icon.WebIcon), Icon: icon))
            .OrderBy(choice => choice.Group, StringComparer.Ordinal);

        foreach ((string group, GameIcon icon) in rewards.Concat(items))
        {
            // Empty paths are skipped before they are recorded, and an item icon already offered
            // under rewards is skipped.
            if (icon.WebIcon.Length == 0 || !seen.Add(icon.WebIcon))
                continue;
            yield return (group, icon);
        }
    }

    /// <summary>The folder an item icon lives in, from the file root.</summary>
    private static string Folder(string fromRoot)
    {
        // Returns the second-to-last segment: "Icons/Fire/bolt.png" gives "Fire". A path with
        // fewer than three segments, such as "Fire/bolt.png", gives an empty folder.
        string[] parts = fromRoot.Split('/');
        return parts.Length < 3 ? "" : parts[^2];
    }

    private static void WriteIcon(Utf8JsonWriter writer, string group, GameIcon icon)
    {
        writer.WriteStartObject();
        writer.WriteString("icon", icon.WebIcon);
        writer.WriteString("unityIcon", icon.Icon);
        writer.WriteString("group", group);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The built-in rewards for the page, and the ids of the extra ones.
    /// </summary>
    private static void WriteBuiltIn(Utf8JsonWriter writer, BuiltInRewards builtIn)
    {
        // Both lists are read first; a missing or unparsable pack gives an empty list.
        IReadOnlyList<JsonElement> wind = RewardsOf(builtIn.Wind);
        IReadOnlyList<JsonElement> extra = RewardsOf(builtIn.Extra);

        writer.WritePropertyName("builtIn");
        // builtIn is null only when neither pack exists; otherwise its rewards array holds the
        // wind rewards followed by the extra ones.
        if (builtIn.Wind is null && builtIn.Extra is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            writer.WriteStartArray(RewardIcons);
            foreach (JsonElement reward in wind.Concat(extra))
                reward.WriteTo(writer);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // Lists ids from the extra pack only, and only ids that are numbers fitting an int;
        // rewards without such an id still appear in builtIn.
        writer.WriteStartArray("extraIds");
        foreach (JsonElement reward in extra)
        {
            if (reward.TryGetProperty("id", out JsonElement id) && id.TryGetInt32(out int found))
                writer.WriteNumberValue(found);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// A pack's reward list, re-emitted by the parser.
    /// </summary>
    private static IReadOnlyList<JsonElement> RewardsOf(string? text)
    {
        if (text is null)
            return [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(text, Forgiving);
            JsonElement root = document.RootElement;
            // A rewards property that is not an array gives an empty list. Clone is needed because
            // each element otherwise points into the document that is disposed when this block
            // ends.
            return root.TryGetProperty(RewardIcons, out JsonElement rewards)
                && rewards.ValueKind == JsonValueKind.Array
                ? rewards.EnumerateArray().Select(reward => reward.Clone()).ToList()
                : [];
        }
        catch (JsonException)
        {
            // A pack that will not parse adds nothing.
            return [];
        }
    }

    /// The reward file as the page's file card shows it, passed through.
    private static void WriteFile(Utf8JsonWriter writer, string? fileText)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(fileText ?? "", Forgiving);
            document.RootElement.WriteTo(writer);
        }
        catch (JsonException)
        {
            // A file that will not parse goes out as null; its problems are
            // reported apart.
            writer.WriteNullValue();
        }
    }

    private static void WriteReward(Utf8JsonWriter writer, GameReward reward)
    {
        writer.WriteStartObject();
        writer.WriteNumber("id", reward.Id);
        writer.WriteNumber("available", reward.Available);
        // The page gets the root-relative path, while unityIcon carries the game's icon value
        // unchanged.
        writer.WriteString("icon", FromRoot(reward.WebIcon));
        writer.WriteString("unityIcon", reward.Icon);
        WriteInts(writer, "needs", reward.Needs);
        WriteInts(writer, "furniture", reward.Furniture);
        // Rule fields sit next to the reward's own fields in one flat object, not in a nested
        // rules object.
        writer.WriteBoolean("isReget", reward.Rules.IsReget);
        writer.WriteNumber("endless", reward.Rules.Endless);
        WriteInts(writer, "chars", reward.Rules.Characters);

        writer.WriteNumber("layers", reward.Rules.Layers);
        writer.WriteNumber("fromDay", reward.Rules.FromDay);
        writer.WriteStartArray("also");
        foreach (string also in reward.Rules.AlsoNeeds)
            writer.WriteStringValue(also);
        writer.WriteEndArray();

        writer.WriteStartArray("levels");
        foreach (GameRewardLevel level in reward.Levels)
            WriteLevel(writer, level);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static void WriteCharacters(
        Utf8JsonWriter writer,
        IReadOnlyList<GameCharacter> characters)
    {
        writer.WriteStartArray("characters");
        // Characters are sorted by id, and each name carries both its en and zh text through
        // WriteText.
        foreach (GameCharacter character in characters.OrderBy(character => character.Id))
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", character.Id);
            WriteText(writer, "name", character.Name);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteDays(Utf8JsonWriter writer, IReadOnlyList<DayEntry> days)
    {
        writer.WriteStartArray("days");
        // Days are sorted by day number, but each day's pools keep the game's order.
        foreach (DayEntry day in days.OrderBy(day => day.Day))
        {
            writer.WriteStartObject();
            writer.WriteNumber("day", day.Day);
            writer.WriteStartArray("pools");
            foreach (DayPool entry in day.Pools)
            {
                // Each pool goes out as a two-element array [pool, amount], for example [2, 5],
                // not as an object.
                writer.WriteStartArray();
                writer.WriteNumberValue(entry.Pool);
                writer.WriteNumberValue(entry.Amount);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteInts(Utf8JsonWriter writer, string name, IReadOnlyList<int> values)
    {
        writer.WriteStartArray(name);
        foreach (int value in values)
            writer.WriteNumberValue(value);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Matches the exact prefix ordinally: "Buff/Heal" becomes "Heal", while "buff/Heal" stays as
    /// it is.
    /// </summary>
    private static string Unprefixed(string script) =>
        script.StartsWith(ScriptPrefix, StringComparison.Ordinal)
            ? script[ScriptPrefix.Length..]
            : script;

    private static void WriteLevel(Utf8JsonWriter writer, GameRewardLevel level)
    {
        writer.WriteStartObject();
        writer.WriteNumber("id", level.Id);
        writer.WriteNumber("cost", level.Cost);
        WriteText(writer, "name", level.Name);
        WriteText(writer, "desc", level.Description);
        // The script loses ScriptPrefix the same way template keys do, so a level's script can be
        // matched against the templates object by name.
        writer.WriteString("script", Unprefixed(level.Script));

        writer.WriteStartObject("values");
        foreach (FieldSet assignment in level.Values)
            WriteValue(writer, assignment);
        writer.WriteEndObject();

        writer.WriteStartObject("pools");
        // Keys are group numbers written as invariant text, and the values are the weights.
        foreach (PoolEntry entry in level.Pools)
            writer.WriteNumber(entry.Group.ToString(CultureInfo.InvariantCulture), entry.Weight);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>
    /// A configured value as the file card carries it — a non-zero number,
    /// non-empty text, or a true flag.
    /// </summary>
    private static void WriteValue(Utf8JsonWriter writer, FieldSet field)
    {
        // A config's own ID and name are never written.
        if (field.Field is "ID" or "ConfigName")
            return;

        // Case order matters: the zero Number case comes before the general one, so 0 is dropped
        // and 4 is written. Null or empty text and false flags match no case and are left out.
        switch (field.Value)
        {
            case FieldValue.Number { Value: 0 }:
                // Zero is left out.
                break;
            case FieldValue.Text { Value: { } text } when text.Length > 0:
                writer.WriteString(field.Field, text);
                break;
            case FieldValue.Number number:
                writer.WriteNumber(field.Field, number.Value);
                break;
            case FieldValue.Flag { Value: true }:
                writer.WriteBoolean(field.Field, true);
                break;
        }
    }

    private static void WriteText(Utf8JsonWriter writer, string name, LocalText text)
    {
        writer.WriteStartObject(name);
        // Both languages are always written, so the page can rely on en and zh being present on
        // every name and description.
        writer.WriteString("en", text.En);
        writer.WriteString("zh", text.Zh);
        writer.WriteEndObject();
    }

    /// <summary>The body of a JSON value serialized through a writer callback.</summary>
    private static string Json(Action<Utf8JsonWriter> write)
    {
        using MemoryStream stream = new();
        // The writer is disposed, and so flushed, before the stream is read; default options give
        // compact output with default escaping, unlike CheckSave's indented, relaxed output.
        using (Utf8JsonWriter writer = new(stream))
            write(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// Skips comments and allows trailing commas.
    private static readonly JsonDocumentOptions Forgiving = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}

public readonly record struct RewardLock(int Id, int Slot);

public sealed record BanGroup(int Head, IReadOnlyList<int> Members, int? Paid);

public readonly record struct ShopTally(int Buys, int Today);
