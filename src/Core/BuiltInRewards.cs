/*
 * Holds the Wind and Extra reward strings as one record.
 */
namespace MoreRewards.Core;

public sealed record BuiltInRewards(string Wind, string Extra)
{
    /// <summary>
    /// None sets both strings to null.
    /// </summary>
    public static readonly BuiltInRewards None = new(null, null);
}
