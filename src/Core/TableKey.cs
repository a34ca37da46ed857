/*
 * Key compared by value on Table, Text and the Edits count.
 */
namespace MoreRewards.Core;

public readonly record struct TableKey(long Table, long Text, int Edits = 0);
