/*
 * A closed set of value kinds for a field: number, text, flag or list of whole numbers.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace MoreRewards.Core;

/// <summary>A field's value, in one of the types a field can hold.</summary>
public abstract record FieldValue
{
	/// <summary>
	/// With the constructor private, only the nested records can derive from FieldValue.
	/// </summary>
	private FieldValue() { }

	/// <summary>A number, kept as a double.</summary>
	public sealed record Number(double Value) : FieldValue;

	/// <summary>A text value.</summary>
	public sealed record Text(string Value) : FieldValue;

	/// <summary>An on/off field.</summary>
	public sealed record Flag(bool Value) : FieldValue;

	/// <summary>A list of whole numbers.</summary>
	public sealed record Numbers(IReadOnlyList<int> Values) : FieldValue;
}
