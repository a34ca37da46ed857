/*
 * Reads a screen's text reply into a PageTurn. A blank reply or ok means nothing to do, and
 * missing means the script must be sent. Any other reply is split into trimmed, non-empty lines;
 * each needs setup line sets a flag, and the remaining lines become notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MoreRewards.Core;

/// What a screen’s ask for its copy came back with.
public sealed record PageTurn
(
    bool   NeedsScript,
    IReadOnlyList<string> Notes,
    bool   NeedsSetup = false
)
{
    public static readonly PageTurn Quiet = new(false, Array.Empty<string>());
}

public static class PageReply
{
    public const string Missing = "missing";

    public const string Nothing = "ok";

    public const string NeedsSetup = "needs setup";

    public static PageTurn Read(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply) || reply == Nothing) return PageTurn.Quiet;
        if (reply == Missing) return new PageTurn(true, Array.Empty<string>());

        // For example, "needs setup\n\nlow points " gives NeedsSetup true and the notes ["low
        // points"]. Duplicate needs setup lines still set only the one flag.
        string[] lines = reply.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new PageTurn(
            NeedsScript: false,
            Notes:       lines.Where(line => line != NeedsSetup).ToList(),
            NeedsSetup:  lines.Contains(NeedsSetup));
    }
}
