/*
 * Turns the text of a rewards file into a RewardFile and combines or trims already-read files.
 * Parse checks the whole document first, then hands each top-level list to ReadList, which runs
 * one reader per entry and turns each FormatException into a line in a shared problems list. The
 * entry readers build on the small Optional and Require helpers, which throw FormatException
 * whenever a key is present but of the wrong kind. Over, Unoffered and Without return new records
 * and leave the files they work on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace MoreRewards.Core;

/// <summary>
/// The readout of one rewards file.
///
/// Rewards, Buffs and Effects are the entries the file adds or changes. Days has one entry per
/// day, listing each pool and how many to draw that day. Over lays one file on the other and
/// keeps this file's own copy when the two disagree.
///
/// The file is plain data. Nothing here reads or writes it from disk.
/// </summary>
public sealed record RewardFile(
	IReadOnlyList<RewardEntry> Rewards,
	IReadOnlyList<RowEntry> Buffs,
	IReadOnlyList<RowEntry> Effects,
	IReadOnlyList<DayEntry> Days,
	IReadOnlyList<string> Problems
)
{
	/// <summary>
	/// Starting point for the early returns in Parse, which use "with" to give it a problem list
	/// without changing this shared instance.
	/// </summary>
	public static readonly RewardFile Empty = new(
		System.Array.Empty<RewardEntry>(),
		System.Array.Empty<RowEntry>(),
		System.Array.Empty<RowEntry>(),
		System.Array.Empty<DayEntry>(),
		System.Array.Empty<string>()
	);

	/// <summary>
	/// <paramref name="under"/>'s entries under this file's: a reward id that is already in this
	/// file keeps this file's copy, and a day this file already has keeps this file's draw.
	/// </summary>
	public RewardFile Over(RewardFile under)
	{
		// Every id of every reward in this file; a reward with several ids claims all of them.
		HashSet<int> taken = new(Rewards.SelectMany(reward => reward.Ids));
		// An under reward is dropped whole if any one of its ids is taken; with this file holding
		// ids {3}, an under reward with ids {3, 7} is left out, and 7 is lost with it.
		IEnumerable<RewardEntry> fromUnder = under.Rewards.Where(reward => !reward.Ids.Any(taken.Contains));
		// Only days are matched; a day's pools are never merged, so this file's day replaces
		// under's pool list for that day completely.
		HashSet<int> days = new(Days.Select(day => day.Day));

		// Buffs, effects and problems are not matched by id; both files' rows are kept, with this
		// file's first.
		return new RewardFile(
			Rewards.Concat(fromUnder).ToList(),
			Buffs.Concat(under.Buffs).ToList(),
			Effects.Concat(under.Effects).ToList(),
			Days.Concat(under.Days.Where(day => !days.Contains(day.Day))).ToList(),
			Problems.Concat(under.Problems).ToList()
		);
	}

	/// <summary>
	/// The rewards that copy from another, with everything that offers them removed: no pools,
	/// no anyDay, not always offered, "Available" set to 0 and no pools on their levels. The
	/// days are dropped.
	/// </summary>
	public RewardFile Unoffered() => this with
	{
		Rewards = Rewards.Where(reward => reward.CopyFrom.HasValue).Select(reward => reward with
		{
			Pools = System.Array.Empty<PoolEntry>(), AnyDay = null, AlwaysOffered = false,
			Fields = reward.Fields.Append(new FieldSet("Available", new FieldValue.Number(0))).ToList(),
			Levels = reward.Levels?.Select(level => level with { Pools = null }).ToList(),
		}).ToList(), Days = System.Array.Empty<DayEntry>()
	};

	/// <summary>
	/// The rewards with every one that gives <paramref name="effect"/> left out.
	/// </summary>
	public RewardFile Without(string effect) => this with
	{
		Rewards = Rewards.Where(reward => reward.Gives.All(give => give.Effect != effect)).ToList()
	};

	/// <summary>
	/// Reads the file. A file that is not valid JSON as a whole gives no entries, with the
	/// reason as the only problem. Everything else is read per entry: an entry that will not
	/// read is skipped, the problem is recorded, and the ones after it still load.
	/// </summary>
	public static RewardFile Parse(string json)
	{
		// Assigned inside the try so that only parse failures are caught; the using block below
		// then owns disposal.
		JsonDocument document;

		try
		{
			// Comments are skipped and trailing commas allowed, so hand-edited files with either
			// still load.
			document = JsonDocument.Parse(json, new JsonDocumentOptions
			{
				CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
			});
		}
		catch (JsonException error)
		{
			// Only JsonException is caught here; any other exception from the parser reaches the
			// caller.
			return Empty with { Problems = new[] { $"the file is not valid JSON ({error.Message}); nothing in it was applied" } };
		}

		using (document)
		{
			List<string> problems = new();
			JsonElement root = document.RootElement;

			// A top-level list or value has nowhere to hold the named lists, so it is refused as a
			// whole.
			if (root.ValueKind != JsonValueKind.Object)
			{
				return Empty with { Problems = new[] { "the file must hold one { } object; nothing in it was applied" } };
			}

			// A missing list simply comes back empty; all four readers append to the same problems
			// list, in this order.
			List<RewardEntry> rewards = ReadList(root, "rewards", "reward", problems, ReadReward);
			List<RowEntry> buffs = ReadList(root, "buffs", "buff", problems, ReadRow);
			List<RowEntry> effects = ReadList(root, "effects", "effect", problems, ReadRow);
			List<DayEntry> days = ReadList(root, "days", "day", problems, ReadDay);

			return new RewardFile(rewards, buffs, effects, days, problems);
		}
	}

	/// <summary>
	/// Arguments run in order, so a missing or bad "id" throws first and ReadList skips the whole
	/// reward; any other bad key skips it too. The nested buffs and effects are read with ReadList,
	/// so a bad row there is only reported and the reward still loads.
	/// </summary>
	private static RewardEntry ReadReward(JsonElement entry, List<string> problems) => new(
		RequireInt(entry, "id"),
		OptionalBool(entry, "enabled") ?? true,
		OptionalInt(entry, "copyFrom"),
		OptionalText(entry, "name"),
		OptionalText(entry, "description"),
		OptionalInt(entry, "cost"),
		OptionalInts(entry, "needs"),
		OptionalInts(entry, "furniture"),
		OptionalInt(entry, "fromDay"),
		OptionalInt(entry, "toDay"),
		OptionalInt(entry, "anyDay"),
		OptionalBool(entry, "alwaysOffered") ?? false,
		OptionalInt(entry, "layers"),
		ReadPools(entry),
		ReadFields(entry),
		ReadGives(entry),
		ReadLevels(entry),
		ReadList(entry, "buffs", $"reward {RequireInt(entry, "id")} buff", problems, ReadRow),
		ReadList(entry, "effects", $"reward {RequireInt(entry, "id")} effect", problems, ReadRow)
	);

	/// <summary>
	/// One "give", or a "gives" list of up to ten. An empty list, or neither key, grants nothing.
	/// </summary>
	private static IReadOnlyList<GiveEntry> ReadGives(JsonElement entry)
	{
		// Both keys are looked up before either is read so that having both can be refused.
		bool one = entry.TryGetProperty("give", out JsonElement give);
		bool several = entry.TryGetProperty("gives", out JsonElement gives);

		// Thrown as FormatException so the enclosing reward is skipped and reported, not the whole
		// file.
		if (one && several) throw new FormatException("it has both \"give\" and \"gives\"; use one");

		if (one) return new[] { ReadGive(give, "\"give\"") };
		if (!several) return System.Array.Empty<GiveEntry>();
		if (gives.ValueKind != JsonValueKind.Array) throw new FormatException("\"gives\" must be a [ ] list");

		// Every give is read before the count is checked, so a bad give is reported ahead of a
		// list that is too long.
		List<GiveEntry> grants = gives.EnumerateArray()
			.Select((give, i) => ReadGive(give, $"give {i + 1}"))
			.ToList();
		// An array of 11 well-formed gives throws here and the reward is skipped; 10 is accepted.
		if (grants.Count > RewardEntry.MaxGives) throw new FormatException($"it has {grants.Count} gives; the most is {RewardEntry.MaxGives}");
		return grants;
	}

	private static GiveEntry ReadGive(JsonElement give, string what)
	{
		if (give.ValueKind != JsonValueKind.Object) throw new FormatException($"{what} must be a {{ }} object");

		// A missing, non-text or empty "effect" all end up as "" and fail the check below.
		string effect = give.TryGetProperty("effect", out JsonElement name) && name.ValueKind == JsonValueKind.String
			? name.GetString() ?? ""
			: "";

		if (effect.Length == 0) throw new FormatException($"{what} has no \"effect\"");

		// Each level here is a bare object of field values, with no "fields" wrapper, unlike the
		// give's own fields read by ReadFields.
		List<IReadOnlyList<FieldSet>> levels = new();
		if (give.TryGetProperty("levels", out JsonElement more))
		{
			if (more.ValueKind != JsonValueKind.Array) throw new FormatException($"{what}: \"levels\" must be a [ ] list");
			foreach (JsonElement set in more.EnumerateArray())
			{
				if (set.ValueKind != JsonValueKind.Object) throw new FormatException($"{what}: each level must be a {{ }} object");
				levels.Add(ReadFieldObject(set));
			}
		}

		return new GiveEntry(effect, ReadFields(give), levels);
	}

	/// <summary>
	/// One entry per level, 1 to 10 of them; null when the entry has no "levels".
	/// </summary>
	private static IReadOnlyList<LevelEntry>? ReadLevels(JsonElement entry)
	{
		// Null, not an empty list, marks a reward that has no levels at all.
		if (!entry.TryGetProperty("levels", out JsonElement list)) return null;

		if (list.ValueKind != JsonValueKind.Array) throw new FormatException("\"levels\" must be a [ ] list");

		List<LevelEntry> levels = new();
		foreach (JsonElement set in list.EnumerateArray())
		{
			// The level number in the message is 1-based, counting the levels already read.
			if (set.ValueKind != JsonValueKind.Object) throw new FormatException($"level {levels.Count + 1} must be a {{ }} object");
			levels.Add(new LevelEntry(
				OptionalInt(set, "cost"),
				OptionalText(set, "name"),
				OptionalText(set, "description"),
				set.TryGetProperty("pools", out _) ? ReadPools(set) : null,
				ReadFields(set)
			));
		}

		// Checked after reading, so "levels": [] is refused rather than taken as no levels.
		if (levels.Count is > RewardEntry.MaxLevels or 0)
			throw new FormatException($"it needs 1 to {RewardEntry.MaxLevels} levels, not {levels.Count}");

		return levels;
	}

	/// <summary>
	/// Pools as "pool ID": weight, in file order.
	/// </summary>
	private static IReadOnlyList<PoolEntry> ReadPools(JsonElement entry)
	{
		// A missing "pools" yields an empty list; ReadLevels checks for the key itself when it
		// needs to tell "absent" from "empty".
		if (!entry.TryGetProperty("pools", out JsonElement pools)) return System.Array.Empty<PoolEntry>();

		if (pools.ValueKind != JsonValueKind.Object) throw new FormatException("\"pools\" must be a { } object of pool ID and weight");

		List<PoolEntry> result = new();
		foreach (JsonProperty pool in pools.EnumerateObject())
		{
			// NumberStyles.None accepts digits only: "12" and "012" read as 12, while "-1", "+1"
			// and " 1" are refused.
			if (!int.TryParse(pool.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int id))
				throw new FormatException($"pool \"{pool.Name}\" must be a pool ID");

			// The weight must be a JSON number that fits an int and is at least 1; 0 and text such
			// as "5" are refused.
			if (pool.Value.ValueKind != JsonValueKind.Number || !pool.Value.TryGetInt32(out int weight) || weight < 1)
				throw new FormatException($"pool {id} needs a weight of 1 or more");

			result.Add(new PoolEntry(id, weight));
		}

		return result;
	}

	/// <summary>
	/// One day: every pool to draw on that day, with how many to get, in file order.
	/// </summary>
	private static DayEntry ReadDay(JsonElement entry, List<string> problems)
	{
		// Read first so every later message can name the day.
		int day = RequireInt(entry, "day");

		if (!entry.TryGetProperty("pools", out JsonElement pools) || pools.ValueKind != JsonValueKind.Array)
			throw new FormatException($"day {day} needs \"pools\", a [ ] list of {{ \"pool\", \"amount\" }}");

		List<DayPool> result = new();
		foreach (JsonElement pool in pools.EnumerateArray())
		{
			if (pool.ValueKind != JsonValueKind.Object) throw new FormatException($"day {day}: each pool must be a {{ \"pool\", \"amount\" }} object");

			int id = RequireInt(pool, "pool");
			int amount = RequireInt(pool, "amount");
			if (amount < 0) throw new FormatException($"day {day}: pool {id} needs an amount of 0 or more");
			// A pool listed twice in one day is refused, so the entry as a whole is skipped rather
			// than one copy winning.
			if (result.Any(seen => seen.Pool == id)) throw new FormatException($"day {day} has pool {id} twice");

			result.Add(new DayPool(id, amount));
		}

		return new DayEntry(day, result);
	}

	/// <summary>
	/// Buffs and effects, top-level or under a reward, share this shape: a required id, an optional
	/// copyFrom and fields.
	/// </summary>
	private static RowEntry ReadRow(JsonElement row, List<string> problems) => new(
		RequireInt(row, "id"),
		OptionalInt(row, "copyFrom"),
		ReadFields(row)
	);

	/// <summary>
	/// Common loop for every list: each object entry goes through read, and a FormatException from
	/// it becomes one problem line while the next entry still loads.
	/// </summary>
	private static List<T> ReadList<T>(JsonElement parent, string name, string what, List<string> problems,
		Func<JsonElement, List<string>, T> read)
	{
		List<T> result = new();

		// An absent list is not a problem.
		if (!parent.TryGetProperty(name, out JsonElement list)) return result;

		// A list of the wrong kind is reported once and skipped, without touching the other lists.
		if (list.ValueKind != JsonValueKind.Array)
		{
			problems.Add($"\"{name}\" must be a [ ] list; it was skipped");
			return result;
		}

		int number = 0;
		foreach (JsonElement entry in list.EnumerateArray())
		{
			number++;
			try
			{
				// Non-object entries get the same skip-and-report path as entries that fail inside
				// read.
				if (entry.ValueKind != JsonValueKind.Object) throw new FormatException("it must be a { } object");
				result.Add(read(entry, problems));
			}
			catch (FormatException error)
			{
				// Number counts every entry, skipped or not, so "#3" is always the third item in
				// the file's list.
				problems.Add($"{what} #{number} was skipped: {error.Message}");
			}
		}

		return result;
	}

	/// <summary>
	/// A "fields" object: each key is a field name, and the value's JSON kind says what it is.
	/// Order follows the file.
	/// </summary>
	private static IReadOnlyList<FieldSet> ReadFields(JsonElement entry)
	{
		// Missing "fields" means no changes; present but not an object skips the entry.
		if (!entry.TryGetProperty("fields", out JsonElement fields)) return System.Array.Empty<FieldSet>();

		if (fields.ValueKind != JsonValueKind.Object) throw new FormatException("\"fields\" must be a { } object");

		return ReadFieldObject(fields);
	}

	/// <summary>
	/// Properties come out in file order; a name given twice would give two FieldSets.
	/// </summary>
	private static IReadOnlyList<FieldSet> ReadFieldObject(JsonElement set)
	{
		List<FieldSet> result = new();
		foreach (JsonProperty property in set.EnumerateObject())
			result.Add(new FieldSet(property.Name, ReadValue(property.Name, property.Value)));

		return result;
	}

	/// <summary>
	/// The JSON kind picks the FieldValue case; null and nested objects are refused. Every number,
	/// whole or not, is kept as a double, so 5 becomes 5.0; AsWhole turns it back into an int.
	/// </summary>
	private static FieldValue ReadValue(string field, JsonElement value) => value.ValueKind switch
	{
		JsonValueKind.Number => new FieldValue.Number(value.GetDouble()),
		JsonValueKind.String => new FieldValue.Text(value.GetString() ?? ""),
		JsonValueKind.True => new FieldValue.Flag(true),
		JsonValueKind.False => new FieldValue.Flag(false),
		JsonValueKind.Array => new FieldValue.Numbers(ReadInts($"field {field}", value)),
		_ => throw new FormatException($"field {field} must be a number, text, true/false or a list of whole numbers"),
	};

	/// <summary>
	/// Stops at the first item that is not a whole number fitting an int; 2.5 or "2" fails the
	/// whole list.
	/// </summary>
	private static List<int> ReadInts(string what, JsonElement list)
	{
		List<int> result = new();
		foreach (JsonElement number in list.EnumerateArray())
		{
			if (number.ValueKind != JsonValueKind.Number || !number.TryGetInt32(out int found))
				throw new FormatException($"{what} must list whole numbers only");

			result.Add(found);
		}

		return result;
	}

	/// <summary>
	/// Null when the key is absent; an empty list comes back as an empty list, not null.
	/// </summary>
	private static IReadOnlyList<int>? OptionalInts(JsonElement entry, string name)
	{
		if (!entry.TryGetProperty(name, out JsonElement list)) return null;

		if (list.ValueKind != JsonValueKind.Array) throw new FormatException($"\"{name}\" must be a [ ] list of whole numbers");

		return ReadInts($"\"{name}\"", list);
	}

	/// <summary>
	/// Absence throws here; a present but badly typed value already throws inside OptionalInt with
	/// its own message.
	/// </summary>
	private static int RequireInt(JsonElement entry, string name) =>
		OptionalInt(entry, name) ?? throw new FormatException($"\"{name}\" is missing");

	/// <summary>
	/// A key that is present must hold a whole-number JSON value that fits an int; JSON null, text
	/// and 3.5 all throw, and the raw text is quoted in the message.
	/// </summary>
	private static int? OptionalInt(JsonElement entry, string name)
	{
		if (!entry.TryGetProperty(name, out JsonElement value)) return null;

		if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number))
			throw new FormatException($"\"{name}\" must be a whole number, not {value.GetRawText()}");

		return number;
	}

	/// <summary>
	/// Only true and false are accepted; "true" as text, 1 and null throw.
	/// </summary>
	private static bool? OptionalBool(JsonElement entry, string name)
	{
		if (!entry.TryGetProperty(name, out JsonElement value)) return null;

		return value.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.False => false,
			_ => throw new FormatException($"\"{name}\" must be true or false"),
		};
	}

	/// <summary>
	/// Text either as a plain string (used for both languages) or as "en" and "zh", each
	/// standing in for the other when it is missing.
	/// </summary>
	private static LocalText? OptionalText(JsonElement entry, string name)
	{
		// Null when absent, so callers can tell "not set" apart from set text.
		if (!entry.TryGetProperty(name, out JsonElement value)) return null;

		// A plain string fills both languages as is, even when it is empty.
		if (value.ValueKind == JsonValueKind.String)
			return new LocalText(value.GetString() ?? "", value.GetString() ?? "");

		if (value.ValueKind != JsonValueKind.Object)
			throw new FormatException($"\"{name}\" must be text or {{ \"en\": ..., \"zh\": ... }}");

		string en = value.TryGetProperty("en", out JsonElement english) && english.ValueKind == JsonValueKind.String
			? english.GetString() ?? "" : "";
		string zh = value.TryGetProperty("zh", out JsonElement chinese) && chinese.ValueKind == JsonValueKind.String
			? chinese.GetString() ?? "" : "";

		// An object needs at least one non-empty string; values that are not strings count as
		// missing.
		if (en.Length == 0 && zh.Length == 0) throw new FormatException($"\"{name}\" has neither \"en\" nor \"zh\" text");

		// Each side falls back on the other: { "en": "Hi" } gives ("Hi", "Hi").
		return new LocalText(en.Length > 0 ? en : zh, zh.Length > 0 ? zh : en);
	}

	/// <summary>
	/// The value as an int when it is a whole number that fits one; otherwise null.
	/// </summary>
	public static int? AsWhole(double value) =>
		value is >= int.MinValue and <= int.MaxValue && Math.Floor(value) == value ? (int)value : null;
}
