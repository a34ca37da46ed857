/*
 * Immutable records hold reward settings as read-only lists of FieldSet assignments, which rows,
 * effects and level rungs all reuse. GiveEntry.FieldsAt builds the list for one level by putting
 * that level's additions after the base fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

// A single field assignment.
public sealed record FieldSet(string Field, FieldValue Value);

/// <summary>
/// Holds one string for each language; LevelEntry uses it, possibly null, for a rung's name and
/// description.
/// </summary>
public sealed record LocalText(string En, string Zh);

// One row, optionally copied from the base row `CopyFrom`.
public sealed record RowEntry(int Id, int? CopyFrom,
    IReadOnlyList<FieldSet> Fields);

/// <summary>
/// Group and Weight are stored exactly as given, with no range check here.
/// </summary>
public sealed record PoolEntry(int Group, int Weight);

// An effect with its fields; `Levels` holds per-level field additions.
public sealed record GiveEntry(string Effect, IReadOnlyList<FieldSet> Fields,
    IReadOnlyList<IReadOnlyList<FieldSet>> Levels)
{
    /// <summary>
    /// Builds an effect with no levels: the empty Levels array makes FieldsAt return the same
    /// Fields instance at any level, e.g. FieldsAt(3) returns Fields.
    /// </summary>
    public GiveEntry(string effect, IReadOnlyList<FieldSet> fields)
        : this(effect, fields, Array.Empty<IReadOnlyList<FieldSet>>()) { }

    // Fields at `level` = Fields, then Levels[level] appended (level is
    // clamped to the last rung). Entries without Levels ignore `level`.
    public IReadOnlyList<FieldSet> FieldsAt(int level) => Levels.Count == 0
        ? Fields
        : Fields.Concat(Levels[Math.Min(level, Levels.Count - 1)]).ToList();
}

// One level rung: optional cost, optional localized name and description,
// plus the pools and fields it applies.
public sealed record LevelEntry(int? Cost, LocalText? Name, LocalText? Description,
    IReadOnlyList<PoolEntry> Pools, IReadOnlyList<FieldSet> Fields);
