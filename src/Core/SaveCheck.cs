/*
 * Holds either the text to write or the problems that block the write.
 */
namespace MoreRewards.Core;

// Whether the save file itself may be written.
public abstract record SaveCheck
{
    /// <summary>
    /// The private constructor makes Write and Refused the only possible subtypes.
    /// </summary>
    private SaveCheck() { }

    public sealed record Write(string Text) : SaveCheck;

    public sealed record Refused(IReadOnlyList<string> Problems) : SaveCheck;
}
