/*
 * Holds the reward rows and builds, once in the constructor, an id list and two dictionaries keyed
 * by reward id, so later lookups need no scan of the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoreRewards.Core;

namespace MoreRewards.Adapters;

/// All the reward rows, with lookups made once when they are loaded rather than
/// on every request.
internal sealed class PlanTable
{
    /// The empty table, for a signed-in save that has none wired up.
    public static readonly PlanTable Empty = new(Array.Empty<PlanRow>());

    public PlanTable(IReadOnlyList<PlanRow> rows)
    {
        Rows = rows;
        var ids = new List<int>(rows.Count);
        foreach (var row in rows)
        {
            // With a duplicate id the later row replaces the earlier one in both dictionaries,
            // while Rows and Ids keep both entries.
            ById[row.Id] = row;
            NeedsById[row.Id] = row.Needs;
            ids.Add(row.Id);
        }
        Ids = ids;
    }

    public IReadOnlyList<PlanRow> Rows { get; }

    public IReadOnlyList<int> Ids { get; }

    public Dictionary<int, PlanRow> ById { get; } = new();

    /// The built-in need sets by reward.
    public Dictionary<int, IReadOnlyList<int>> NeedsById { get; } = new();
}
